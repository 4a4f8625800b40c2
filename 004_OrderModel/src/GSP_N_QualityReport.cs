/*
 * Carries one int, four strings and four DateTime values through plain get/set properties that do
 * no checks; the System import is there for DateTime. An unset date reads as DateTime.MinValue
 * rather than null, so telling an unset date from a real one means comparing against that value.
 */
using System;

namespace Order.Model
{
	/// <summary>
	/// GSP_N_QualityReport 的摘要说明。
	/// </summary>
	public class GSP_N_QualityReport
	{
		#region modelphysical
		private int _id;
		private string _fullname;
		private string _usercode;
		private DateTime _cydate;
		private DateTime _qfdate;
		private string _afdw;
		private DateTime __md;
		private string _jobnumber;
        private DateTime _outfactorydate;
		public int ID
		{
			set{ _id=value;}
			get{return _id;}
		}
		public string FullName
		{
			set{ _fullname=value;}
			get{return _fullname;}
		}
		public string UserCode
		{
			set{ _usercode=value;}
			get{return _usercode;}
		}
		public DateTime cydate
		{
			set{ _cydate=value;}
			get{return _cydate;}
		}
		public DateTime qfdate
		{
			set{ _qfdate=value;}
			get{return _qfdate;}
		}
		public string afdw
		{
			set{ _afdw=value;}
			get{return _afdw;}
		}
		/// <summary>
		/// The public property name itself starts with an underscore and maps to the
		/// double-underscore field, so any mapping by property name must use _Md as spelled.
		/// </summary>
		public DateTime _Md
		{
			set{ __md=value;}
			get{return __md;}
		}
		public string Jobnumber
		{
			set{ _jobnumber=value;}
			get{return _jobnumber;}
		}
		public DateTime OutFactoryDate
		{
			set{ _outfactorydate=value;}
			get{return _outfactorydate;}
		}
		#endregion model


		#region 	构造函数
		public GSP_N_QualityReport()
		{
		}
		#endregion
	}
}
