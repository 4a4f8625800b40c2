/*
 * Holds a name change as three int values and a Name string, each in a plain get/set property with
 * no checks, so a new instance reads zero for the ints and null for Name.
 */
namespace Order.Model
{
	/// <summary>
	/// BaseNameChange 的摘要说明。
	/// </summary>
	public class BaseNameChange
	{
		#region model
		private int _changeid;
		private int _basetype;
		private int _baserec;
		private string _name;
		public int ChangeID
		{
			set{ _changeid=value;}
			get{return _changeid;}
		}
		public int BaseType
		{
			set{ _basetype=value;}
			get{return _basetype;}
		}
		public int BaseRec
		{
			set{ _baserec=value;}
			get{return _baserec;}
		}
		public string Name
		{
			set{ _name=value;}
			get{return _name;}
		}
		#endregion model

		#region 构造函数
		public BaseNameChange()
		{			
		}
		#endregion
	}
}
