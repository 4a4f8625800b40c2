/*
 * Holds one product record as private fields, each exposed through a property whose getter and
 * setter only read and write that one field, with no validation, conversion or cross-field checks.
 * There is no explicit constructor, so the default one leaves strings null, numbers zero, bools
 * false and DateTime fields at DateTime.MinValue until a caller fills them. Property casing is
 * mixed (typeId, leveal, recprice, unit3), so any code that maps by property name must use each
 * spelling exactly as it stands. The System import supplies Guid and DateTime.
 */
using System;

namespace Order.Model{
    /// <summary>
	/// 产品数据
	/// </summary>
	public class Ptype
	{
		#region 变量

		/// <summary>
		/// Backing fields are declared in the same order as the properties below, and each property
		/// touches only its own field, so adding a column means adding both a field and its
		/// property.
		/// </summary>
		private int _rec;
		private string _typeid;
		private string _parid;
		private int _leveal;
		private int _sonnum;
		private int _soncount;
		private string _usercode;
		private string _fullname;
		private string _name;
		private string _standard;
		private string _type;
		private string _permitno;
		private string _unit1;
		private string _unit2;
		private decimal _unitrate1;
		private int _usefullifemonth;
		private int _usefullifeday;
		private string _comment;
		private int _deleted;
		private string _trademark;
		private decimal _batchstdprice;
		private decimal _retailstdprice;
		private string _barcode;
		private string _pyzjm;
		private string _wbzjm;
		private int _firstcheck;
		private int _kindofqlycheck;
		private string _e_name;
		private decimal _tinyprice;
		private decimal _recprice;
		private string _d_std;
		private bool _if_tiny;
		private string _tinyunit;
		private int _tinyrate;
		private string _storagecondition;
		private string _chymistryname;
		private string _chymistrypy;
		private string _namepy;
		private string _classify;
		private int _ptypeclassid;
		private int _conserve;
		private string _proarea;
		private string _proareapy;
		private Guid _uid;
		private string _typestatus;
		private int _status;
		private int _counter;
		private DateTime __md;
		private decimal _ltax;
		private string _tcway;
		private string _ss_dm;
		private int _ss_status;
		private int _stopsale;
		private int _safestockdays;
		private string _useway;
		private string _usenum;
		private DateTime _adddate;
		private DateTime _editdate;
		private int _valdatetype;
		private DateTime _permitnoperiod;
		private long _flags;
		private int _updatetag;
		private string _rowindex;
		private int _costtype;
		private int _commretailpricelimit;
		private int _fimage;
		private string _gmpcode;
		private DateTime _gmpperiod;
		private string _poutstocklaw;
		private int _rx;
		private int _validitydays;
		private int _area;
		private string _unit3;
		private decimal _unitrate2;
		private int _qxclass;
		private int _qxtype;
		private int _color;
		private int _trantimelimit;
		private int _changeid;
		private int _beforestopdays;
		private string _ingredient;
		#endregion

		/// <summary>
		/// 记录
		/// </summary>
		public int Rec
		{
			// Rec is not generated here; a fresh instance reports 0 until the caller assigns it.
			get { return _rec; }
			set { _rec = value; }
		}
		/// <summary>
		/// 产品编码
		/// </summary>
		public string typeId
		{
			get { return _typeid; }
			set { _typeid = value; }
		}
		/// <summary>
		/// 上级编码
		/// </summary>
		public string ParId
		{
			// ParId is stored as given; no lookup against any typeId and no check against leveal
			// happens in this class, so keeping the tree consistent is up to the caller.
			get { return _parid; }
			set { _parid = value; }
		}
		/// <summary>
		/// 级次
		/// </summary>
		public int leveal
		{
			get { return _leveal; }
			set { _leveal = value; }
		}
		/// <summary>
		/// sonnum and soncount are separate ints that are never recalculated from each other or
		/// from any child list; they change only through their setters.
		/// </summary>
		public int sonnum
		{
			get { return _sonnum; }
			set { _sonnum = value; }
		}
		public int soncount
		{
			get { return _soncount; }
			set { _soncount = value; }
		}
		/// <summary>
		/// 产品助记码
		/// </summary>
		public string UserCode
		{
			get { return _usercode; }
			set { _usercode = value; }
		}
		public string FullName
		{
			get { return _fullname; }
			set { _fullname = value; }
		}
		/// <summary>
		/// 产品通用名
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		public string Standard
		{
			get { return _standard; }
			set { _standard = value; }
		}
		/// <summary>
		/// 剂型
		/// </summary>
		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}
		/// <summary>
		/// 批准文号
		/// </summary>
		public string PermitNo
		{
			get { return _permitno; }
			set { _permitno = value; }
		}
		/// <summary>
		/// 单位
		/// </summary>
		public string Unit1
		{
			get { return _unit1; }
			set { _unit1 = value; }
		}
		public string Unit2
		{
			get { return _unit2; }
			set { _unit2 = value; }
		}
		/// <summary>
		/// UnitRate1 is not derived from Unit1 or Unit2 and defaults to 0, so any caller that
		/// divides by it has to guard against zero first.
		/// </summary>
		public decimal UnitRate1
		{
			get { return _unitrate1; }
			set { _unitrate1 = value; }
		}
		public int UsefulLifeMonth
		{
			get { return _usefullifemonth; }
			set { _usefullifemonth = value; }
		}
		/// <summary>
		/// 有效日(天)
		/// </summary>
		public int UsefulLifeDay
		{
			// The month and day counts are stored independently; setting one updates neither the
			// other nor ValidityDays.
			get { return _usefullifeday; }
			set { _usefullifeday = value; }
		}
		/// <summary>
		/// 备注
		/// </summary>
		public string Comment
		{
			get { return _comment; }
			set { _comment = value; }
		}
		/// <summary>
		/// deleted is an int, not a bool, so any value is accepted and this class gives no meaning
		/// to zero or nonzero.
		/// </summary>
		public int deleted
		{
			get { return _deleted; }
			set { _deleted = value; }
		}
		public string TradeMark
		{
			get { return _trademark; }
			set { _trademark = value; }
		}
		/// <summary>
		/// 批发标价
		/// </summary>
		public decimal BatchStdPrice
		{
			// Prices are decimal, so a value such as 12.35 keeps its exact digits; nothing ties
			// BatchStdPrice to RetailStdPrice or rejects negative values.
			get { return _batchstdprice; }
			set { _batchstdprice = value; }
		}
		/// <summary>
		/// 零售价
		/// </summary>
		public decimal RetailStdPrice
		{
			get { return _retailstdprice; }
			set { _retailstdprice = value; }
		}
		/// <summary>
		/// 条码
		/// </summary>
		public string BarCode
		{
			get { return _barcode; }
			set { _barcode = value; }
		}
		/// <summary>
		/// 拼音助记码
		/// </summary>
		public string PYZJM
		{
			get { return _pyzjm; }
			set { _pyzjm = value; }
		}
		/// <summary>
		/// 五笔助记符
		/// </summary>
		public string WBZJM
		{
			get { return _wbzjm; }
			set { _wbzjm = value; }
		}
		public int Firstcheck
		{
			get { return _firstcheck; }
			set { _firstcheck = value; }
		}
		/// <summary>
		/// 验收是否需要质检：1.不质检 2抽检 3、全检
		/// </summary>
		public int KindOfQlyCheck
		{
			// The setter accepts any int; the default 0 is none of the three listed values, so a
			// new instance names no check kind until assigned.
			get { return _kindofqlycheck; }
			set { _kindofqlycheck = value; }
		}
		/// <summary>
		/// 英文名
		/// </summary>
		public string E_Name
		{
			get { return _e_name; }
			set { _e_name = value; }
		}
		/// <summary>
		/// 折零单价
		/// </summary>
		public decimal Tinyprice
		{
			get { return _tinyprice; }
			set { _tinyprice = value; }
		}
		public decimal recprice
		{
			get { return _recprice; }
			set { _recprice = value; }
		}
		/// <summary>
		/// 规范
		/// </summary>
		public string D_Std
		{
			get { return _d_std; }
			set { _d_std = value; }
		}
		/// <summary>
		/// if_tiny defaults to false and is not derived from Tinyprice, TinyUnit or TinyRate, which
		/// keep whatever was assigned whatever this flag says.
		/// </summary>
		public bool if_tiny
		{
			get { return _if_tiny; }
			set { _if_tiny = value; }
		}
		public string TinyUnit
		{
			get { return _tinyunit; }
			set { _tinyunit = value; }
		}
		/// <summary>
		/// 折零数量
		/// </summary>
		public int TinyRate
		{
			// TinyRate is an int while UnitRate1 and unitrate2 are decimal, so a fractional rate
			// cannot be held here.
			get { return _tinyrate; }
			set { _tinyrate = value; }
		}
		/// <summary>
		/// 养护条件
		/// </summary>
		public string StorageCondition
		{
			get { return _storagecondition; }
			set { _storagecondition = value; }
		}
		public string ChymistryName
		{
			get { return _chymistryname; }
			set { _chymistryname = value; }
		}
		/// <summary>
		/// 化学名拼音助记符
		/// </summary>
		public string ChymistryPY
		{
			get { return _chymistrypy; }
			set { _chymistrypy = value; }
		}
		/// <summary>
		/// 药品名称拼音助记符
		/// </summary>
		public string NamePY
		{
			get { return _namepy; }
			set { _namepy = value; }
		}
		/// <summary>
		/// 药品分类
		/// </summary>
		public string classify
		{
			get { return _classify; }
			set { _classify = value; }
		}
		public int PtypeClassid
		{
			get { return _ptypeclassid; }
			set { _ptypeclassid = value; }
		}
		public int Conserve
		{
			get { return _conserve; }
			set { _conserve = value; }
		}
		/// <summary>
		/// 产地
		/// </summary>
		public string ProArea
		{
			get { return _proarea; }
			set { _proarea = value; }
		}
		public string proareaPY
		{
			get { return _proareapy; }
			set { _proareapy = value; }
		}
		/// <summary>
		/// No Guid is created in this class; UID keeps the type's default until a caller assigns
		/// one.
		/// </summary>
		public Guid UID
		{
			get { return _uid; }
			set { _uid = value; }
		}
		public string TypeStatus
		{
			get { return _typestatus; }
			set { _typestatus = value; }
		}
		public int Status
		{
			get { return _status; }
			set { _status = value; }
		}
		/// <summary>
		/// Counter is never incremented here; it changes only through its setter.
		/// </summary>
		public int Counter
		{
			get { return _counter; }
			set { _counter = value; }
		}
		/// <summary>
		/// The public name begins with an underscore and maps to the field __md, so mapping by
		/// property name must use _Md as spelled.
		/// </summary>
		public DateTime _Md
		{
			get { return __md; }
			set { __md = value; }
		}
		public decimal ltax
		{
			get { return _ltax; }
			set { _ltax = value; }
		}
		public string tcway
		{
			get { return _tcway; }
			set { _tcway = value; }
		}
		public string SS_DM
		{
			get { return _ss_dm; }
			set { _ss_dm = value; }
		}
		public int SS_Status
		{
			get { return _ss_status; }
			set { _ss_status = value; }
		}
		public int StopSale
		{
			get { return _stopsale; }
			set { _stopsale = value; }
		}
		public int SafeStockDays
		{
			get { return _safestockdays; }
			set { _safestockdays = value; }
		}
		/// <summary>
		/// 用途
		/// </summary>
		public string UseWay
		{
			get { return _useway; }
			set { _useway = value; }
		}
		/// <summary>
		/// 用量
		/// </summary>
		public string UseNum
		{
			get { return _usenum; }
			set { _usenum = value; }
		}
		/// <summary>
		/// 新增日期
		/// </summary>
		public DateTime AddDate
		{
			// Neither AddDate nor EditDate is stamped automatically; both read DateTime.MinValue
			// until assigned, and EditDate is not refreshed when other properties change.
			get { return _adddate; }
			set { _adddate = value; }
		}
		/// <summary>
		/// 修改日期
		/// </summary>
		public DateTime EditDate
		{
			get { return _editdate; }
			set { _editdate = value; }
		}
		public int ValDateType
		{
			get { return _valdatetype; }
			set { _valdatetype = value; }
		}
		/// <summary>
		/// An unset PermitNoPeriod or GMPPeriod reads DateTime.MinValue, which is earlier than any
		/// real date, so comparing it with today treats it as already past.
		/// </summary>
		public DateTime PermitNoPeriod
		{
			get { return _permitnoperiod; }
			set { _permitnoperiod = value; }
		}
		/// <summary>
		/// No bit names or masks are defined here, and the setter replaces all 64 bits at once, so
		/// changing a single bit needs a read, an OR or AND, then a write back.
		/// </summary>
		public long Flags
		{
			get { return _flags; }
			set { _flags = value; }
		}
		public int Updatetag
		{
			get { return _updatetag; }
			set { _updatetag = value; }
		}
		/// <summary>
		/// RowIndex is a string, so sorting by it compares text: "10" comes before "9".
		/// </summary>
		public string RowIndex
		{
			get { return _rowindex; }
			set { _rowindex = value; }
		}
		public int CostType
		{
			get { return _costtype; }
			set { _costtype = value; }
		}
		public int CommRetailPriceLimit
		{
			get { return _commretailpricelimit; }
			set { _commretailpricelimit = value; }
		}
		public int FImage
		{
			get { return _fimage; }
			set { _fimage = value; }
		}
		public string GMPCode
		{
			get { return _gmpcode; }
			set { _gmpcode = value; }
		}
		public DateTime GMPPeriod
		{
			get { return _gmpperiod; }
			set { _gmpperiod = value; }
		}
		/// <summary>
		/// 出库规则
		/// </summary>
		public string POutStockLaw
		{
			get { return _poutstocklaw; }
			set { _poutstocklaw = value; }
		}
		public int RX
		{
			get { return _rx; }
			set { _rx = value; }
		}
		/// <summary>
		/// 有效期天数
		/// </summary>
		public int ValidityDays
		{
			get { return _validitydays; }
			set { _validitydays = value; }
		}
		public int Area
		{
			get { return _area; }
			set { _area = value; }
		}
		public string unit3
		{
			get { return _unit3; }
			set { _unit3 = value; }
		}
		/// <summary>
		/// unit3 and unitrate2 mirror Unit1 and UnitRate1 with lowercase names; nothing links
		/// either rate to its unit or to the other rate.
		/// </summary>
		public decimal unitrate2
		{
			get { return _unitrate2; }
			set { _unitrate2 = value; }
		}
		public int QXClass
		{
			get { return _qxclass; }
			set { _qxclass = value; }
		}
		public int QXType
		{
			get { return _qxtype; }
			set { _qxtype = value; }
		}
		public int Color
		{
			get { return _color; }
			set { _color = value; }
		}
		public int TranTimeLimit
		{
			get { return _trantimelimit; }
			set { _trantimelimit = value; }
		}
		/// <summary>
		/// ChangeID shares its name with the ChangeID in BaseNameChange and BasicCert, but nothing
		/// in these classes connects the values.
		/// </summary>
		public int ChangeID
		{
			get { return _changeid; }
			set { _changeid = value; }
		}
		/// <summary>
		/// Day counts such as BeforeStopDays and SafeStockDays are ints with no lower bound, so a
		/// negative value is stored as given.
		/// </summary>
		public int BeforeStopDays
		{
			get { return _beforestopdays; }
			set { _beforestopdays = value; }
		}
		/// <summary>
		/// No length limit is enforced on Ingredient; it is null until assigned.
		/// </summary>
		public string Ingredient
		{
			get { return _ingredient; }
			set { _ingredient = value; }
		}
	}
}
