/*
 * Carries six int values as plain get/set properties with no constructor and no validation, so
 * every field reads zero until a caller assigns it.
 */
namespace Order.Model
{
	/// <summary>
	/// BasicCert 的摘要说明。
	/// </summary>
	public class BasicCert
	{
		#region model
		private int _id;
		private int _basictype;
		private int _certtype;
		private int _basicid;
		private int _certid;
		private int _changeid;
		/// <summary>
		/// ID is not generated or checked here; it stays zero until the caller sets it.
		/// </summary>
		public int ID
		{
			set{ _id=value;}
			get{return _id;}
		}
		public int BasicType
		{
			set{ _basictype=value;}
			get{return _basictype;}
		}
		public int CertType
		{
			set{ _certtype=value;}
			get{return _certtype;}
		}
		public int BasicID
		{
			set{ _basicid=value;}
			get{return _basicid;}
		}
		public int CertID
		{
			set{ _certid=value;}
			get{return _certid;}
		}
		public int ChangeID
		{
			set{ _changeid=value;}
			get{return _changeid;}
		}
		#endregion model
	}
}
