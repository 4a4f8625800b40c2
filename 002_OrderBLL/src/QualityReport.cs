using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Order.DAL;
using Order.Model;

namespace Order.BLL
{
    /// <summary>
    /// 检验报告相关接口
    /// </summary>
    public class QualityReport
    {
        /// <summary>
        /// Every query in this class goes through this one data-access instance, and most of them
        /// hand it finished SQL text through QuerySQL.
        /// </summary>
        private readonly Order.DAL.QualityReport dal = new Order.DAL.QualityReport();

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubling each single quote keeps a value inside its quoted SQL literal, so O'Brien
            // becomes O''Brien; null is returned unchanged.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 查询结果
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type">销售发货 采购入库 送货</param>
        /// <param name="patchCode"></param>
        /// <param name="qualityCode"> 网站上的编号 ID，用于确认唯一</param>
        /// <returns></returns>
        public DataTable Query(string id,string type,string patchCode,string qualityCode)
        {
            // Pure pass-through: the data layer builds and runs this query itself.
            return dal.Query(id, type, patchCode, qualityCode);
        }

        /// <summary>
        /// 通过单据编号和产品查询
        /// </summary>
        /// <param name="BillCode"></param>
        /// <returns></returns>
        public DataTable QueryByAllCondition(string BillCode,string type,string data,string Code)
        {
            StringBuilder sbuir = new StringBuilder(" 1=1 ");
            // Type "1" matches the product by typeId and type "2" by full name; any other type
            // leaves only 1=1, so the query runs with no bill or product filter at all.
            if (type == "1")
            {
                // The patterns have a leading % only, so they match values that end with the
                // input: data "01" matches typeId "A0101" but not "0102".
                sbuir.Append(" and b.BillCode ='" + EscapeSql(BillCode) + "' and  p.typeId like  '%"+EscapeSql(data)+"' and qr.UserCode like '%"+EscapeSql(Code)+"'");
            }
            else if (type == "2")
            {
                sbuir.Append(" and b.BillCode ='" + EscapeSql(BillCode) + "' and  p.FullName like  '%" + EscapeSql(data) + "' and qr.UserCode like '%" + EscapeSql(Code) + "'");
            }
            // Products are the driving table; sale bill lines, bill headers, certificate links and
            // quality reports are left-joined onto them, so product rows remain even when a later
            // join finds nothing.
            StringBuilder strSQL = new StringBuilder("select  p.typeId ptypeid,p.FullName cpfullname,p.Unit1 Unit,p.[Type],p.BarCode,qr.OutFactoryDate,p.UserCode,qr.cydate,qr.qfdate,p.[Standard],qr.ID from  ptype  p ");   
            strSQL.Append("left  join  vSaleBill v ");
            strSQL.Append("on  p.Rec = v.PRec ");
            strSQL.Append("left  join  BillIndex b ");
            strSQL.Append("on   v.BillID = b.BillID ");
            strSQL.Append("left join  BasicCert bc ");
            strSQL.Append("on  p.Rec =  bc.BasicID ");
            strSQL.Append("left  join  GSP_N_QualityReport  qr ");
            strSQL.Append("on   bc.CertID = qr.ID ");
            strSQL.Append("where ").Append(sbuir.ToString());
            DataTable dt = dal.QuerySQL(strSQL.ToString());
            return dt;
        }

        /// <summary>
        ///  通过单据编号查询(批号、单位编号、单号、检验报告单号)
        /// </summary>
        /// <param name="type">1:按编号查询  2:按名称查询</param>
        /// <returns></returns>
        public DataTable QueryByBillCode(string BillCode,string BUserCode,string ptype,string jobnumber,string type)
        {
            StringBuilder strSQL;
            // With no bill code, both send and sale job numbers are selected; with a bill code,
            // only the single joined view's job number is.
            if(string.IsNullOrEmpty(BillCode))
            {
                strSQL = new StringBuilder("select b.BillCode,p.typeId ptypeid,p.UserCode UserCode,p.FullName cpfullname,p.Unit1 Unit,p.[Type],p.BarCode,qr.UserCode qualityCode,p.[Standard],vs.Jobnumber,v.Jobnumber,qr.ID,qr.afdw,cs.FullName csName from Billindex b ");
            }
            else
            {
                strSQL = new StringBuilder("select b.BillCode,p.typeId ptypeid,p.UserCode UserCode,p.FullName cpfullname,p.Unit1 Unit,p.[Type],p.BarCode,qr.UserCode qualityCode,p.[Standard],v.Jobnumber,qr.ID,qr.afdw,cs.FullName csName from Billindex b ");
            }
            // The bill code picks the view: any 'p' (case-insensitive) means a delivery bill,
            // otherwise any 'x' means a sale bill, otherwise null is returned at once. A code
            // holding both letters takes the delivery route.
            if(!string.IsNullOrEmpty(BillCode) && BillCode.ToLower().IndexOf('p')>-1)//送货类型
            {
                strSQL.Append("inner  join vSendBill  v ");
            }
            else
            {
                //PX类型或条件为空
                if(string.IsNullOrEmpty(BillCode))
                {
                    // With no bill code, both views are left-joined under separate aliases so one
                    // query covers delivery and sale bills together.
                    strSQL.Append("left join vSendBill vs on vs.BillID = b.BillID  ");
                    strSQL.Append("left join vSaleBill v on v.BillID = b.BillID  ");
                }
                else
                {
                    if(BillCode.ToLower().IndexOf('x')>-1)//销售类型
                    {
                        strSQL.Append("inner  join vSaleBill  v  ");
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            if(!string.IsNullOrEmpty(BillCode))
            {
                // The ON clause for the single inner join is added only here, after the view
                // choice, because the no-code branch already wrote its own ON clauses.
                strSQL.Append(" on  b.BillID = v.BillID  ");
            }
            strSQL.Append("left join ptype  p  ");
            if(!string.IsNullOrEmpty(BillCode))//有单号查询时
            {
                strSQL.Append("on  v.PRec =p.Rec ");
            }
            else
            {
                // Without a bill code, a product or report matches through either view, which is
                // why the later joins also use OR conditions.
                strSQL.Append("on (v.PRec = p.Rec or vs.PRec = p.Rec) ");
            }
            strSQL.Append("left  join  GSP_N_QualityReport  qr  ");
            if (!string.IsNullOrEmpty(BillCode))
            {
                strSQL.Append("on v.CheckReportNo = qr.UserCode ");
            }
            else
            {
                strSQL.Append(" on (v.CheckReportNo=qr.UserCode or vs.CheckReportNo=qr.UserCode) ");
            }
            strSQL.Append("left join btype d on b.BRec = d.Rec ");
            strSQL.Append("left join cstype cs on cs.Rec=p.Area ");
            // Rows with no product, an empty bill code or an empty report code are dropped
            // whatever other filters apply.
            strSQL.Append("where p.Rec is not null and b.billcode <> '' and qr.UserCode <> '' ");
            if(!string.IsNullOrEmpty(BillCode))
            {
                strSQL.Append("and b.BillCode ='"+EscapeSql(BillCode)+"'");
            }
            else
            {
                // Without a bill code, the search is limited to bills whose codes start with P or
                // X.
                strSQL.Append(" and (b.BillCode like 'P%' or b.BillCode like 'X%')");
            }
    
            if(!string.IsNullOrEmpty(BUserCode))
            {
                strSQL.Append(" and d.UserCode='"+EscapeSql(BUserCode)+"'");
            }
            if(!string.IsNullOrEmpty(ptype))
            {
                // Type "1" compares the product argument with the product code; any other value
                // compares it with the full name, both as exact matches.
                if(type=="1")
                {
                    strSQL.Append(" and p.UserCode ='"+EscapeSql(ptype)+"' ");
                }
                else
                {
                    strSQL.Append(" and p.FullName ='"+EscapeSql(ptype)+"' ");
                }
            }
            // The job-number filter is a substring match; it checks both views only in the
            // no-bill-code query, where both aliases exist.
            if (!string.IsNullOrEmpty(jobnumber)&&string.IsNullOrEmpty(BillCode))
            {
                strSQL.Append(" and (v.jobnumber like '%"+EscapeSql(jobnumber)+"%' or vs.jobnumber like '%"+EscapeSql(jobnumber)+"%') ");
            }
            else
            {
                if(!string.IsNullOrEmpty(jobnumber)&&!string.IsNullOrEmpty(BillCode))
                {
                    strSQL.Append(" and v.jobnumber like '%" + EscapeSql(jobnumber) + "%'");
                }
            }
            DataTable dt = dal.QuerySQL(strSQL.ToString());
            if (dt != null)
            {
                // The select list has two Jobnumber columns only when no bill code was given, and
                // a filled table names the second one Jobnumber1, so this loop runs only for that
                // query.
                if (dt.Columns.Contains("Jobnumber1"))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The first column holds the send-bill job number and Jobnumber1 the
                        // sale-bill one; an empty first value takes the second, so each row shows
                        // whichever exists.
                        if (string.IsNullOrEmpty(dr["Jobnumber"].ToString()) && !string.IsNullOrEmpty(dr["Jobnumber1"].ToString()))
                        {
                            dr["Jobnumber"] = dr["Jobnumber1"];
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 查询公司名称
        /// </summary>
        /// <param name="usercode"></param>
        /// <returns></returns>
        public string QueryCompanyName(string usercode)
        {
            // Looks up a customer or supplier by its code; column 1 of the first row is the full
            // name.
            StringBuilder strSql = new StringBuilder("select UserCode, FullName from btype where UserCode ='"+EscapeSql(usercode)+"'");
            DataTable _dt = dal.QuerySQL(strSql.ToString());
            if (_dt != null)
            {
                return _dt.Rows[0][1].ToString();
            }
            else
            {
                // An empty string stands for no result table from the data layer.
                return "";
            }
        }

        public string QueryCNameByBill(string billcode)
        {
            // The bill header's BRec points to the partner record, so this returns the full name
            // of the party on the given bill.
            StringBuilder strSql = new StringBuilder("select b.UserCode, b.FullName from billindex a ");
            strSql.Append("left join btype b on a.BRec=b.Rec ");
            strSql.Append("where BillCode='" + EscapeSql(billcode) + "'");
            DataTable _dt = dal.QuerySQL(strSql.ToString());
            if (_dt != null)
            {
                return _dt.Rows[0][1].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 查询开票人、证明名称、复核人
        /// </summary>
        /// <param name="szCustomerID"></param>
        /// <returns></returns>
        public List<DataRow> QueryBll(string szCustomerID)
        {
            return dal.QueryRecord(szCustomerID);
        }

        /// <summary>
        ///  查询产品的规格、类型等详细项
        /// </summary>
        /// <param name="ptypeid"></param>
        /// <returns></returns>
        public Ptype QueryPType(string ptypeid)
        {
            // If the query returns no table, the new Ptype comes back with its default field
            // values.
            Ptype pt = new Ptype();
            string strSql = "select  * from   ptype where  typeId ='"+EscapeSql(ptypeid)+"'";
            DataTable dtb = dal.QuerySQL(strSql);
            if (dtb!=null)
            {
                // Only unit, specification, type and bar code are copied from the first matching
                // row.
                pt.Unit1 = dtb.Rows[0]["Unit1"].ToString();
                pt.Standard = dtb.Rows[0]["Standard"].ToString();
                pt.Type = dtb.Rows[0]["Type"].ToString();
                pt.BarCode = dtb.Rows[0]["BarCode"].ToString();
            }

            return pt;
        }

        /// <summary>
        /// 查询图片
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable QueryImage(int ID,out int flag)
        {
            flag = 0;
            // Image rows are found through MultImage records whose typeRec equals the report ID
            // under the fixed TypeChar filter.
            string strSql = "select ii.* from xw_image  ii left  join  MultImage mm on   ii.ord  =mm.ord  where  mm.TypeChar=9504 and mm.typeRec =" + ID;
            DataTable dt = dal.QuerySQL(strSql);
            if (dt == null)
            {
                // Flag 0 means rows hold image data; flag 1 means the fallback returned Guid
                // values from MultImage instead.
                flag = 1;//1表示返回的不是byte数组
                strSql = "select Guid from MultImage where TypeChar=9504 and typeRec =" + ID;
                dt = dal.QuerySQL(strSql);
            }
            return dt;
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public List<string> DownLoad(int ID)
        {
            string strSql = "select ii.* from xw_image  ii left  join  MultImage mm on   ii.ord  =mm.ord  where  mm.TypeChar=9504 and mm.typeRec =" + ID;
            DataTable dt = dal.QuerySQL(strSql);
            if (dt != null)
            {
                List<string> lst = new List<string>();
                // Each row's first column is read as a byte array and becomes one file.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    byte[] buffer = (byte[])dt.Rows[i][0];
                    // MapPath needs HttpContext.Current, so this method only works inside a web
                    // request.
                    string cStandPath = HttpContext.Current.Server.MapPath("~/images/");
                    // 文件名带报告ID和图片序号，已有的文件就是本报告的这张图片
                    string filePath = cStandPath + "图片" + ID + "_" + i + ".jpg";
                    // An existing file is reused and not rewritten; for ID 12, the second row maps
                    // to 图片12_1.jpg whether or not it was just written.
                    if (!File.Exists(filePath))
                    {
                        FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                        BinaryWriter bw = new BinaryWriter(fs);
                        bw.Write(buffer, 0, buffer.Length);
                        bw.Close();
                        fs.Close();
                    }
                    lst.Add(filePath);
                }
                // Callers get the physical paths in row order, or null when the query gave no
                // table.
                return lst;
            }
            else
            {
                return null;

            }
        }

        /// <summary>
        /// 判断软件注册是否超限
        /// </summary>
        /// <returns></returns>
        public bool CopyRight()
        {
            string strSql = "SELECT SubValue FROM dbo.sysdata WHERE SubName='copyright'";
            DataTable dt = dal.QuerySQL(strSql);
            string date = dt.Rows[0][0].ToString();
            // After the marker text is removed, the first five characters are taken and their dots
            // dropped, so "8.1.5" becomes 815.
            date = date.Replace("ZENDELIX", "").Trim().Substring(0,5).Replace(".", ""); //获取软件在网站数据库中注册的版本号
            int m = Convert.ToInt32(date);
            string version = "8.1.5".Replace(".", "").Trim();
            int n = Convert.ToInt32(version);//获取软件当前的版本号
            // With the built-in 815, a stored 8.1.5 or 8.2.0 (820) gives true, and 8.0.9 (809)
            // gives false.
            if (m == n)
                return true;
            if (m > n)//如果数据库的版本号比当前软件的大，那么说明软件注册超限了。
                return true;
            return false;
        }

        /// <summary>
        /// Returns every quality report ID as one comma-separated string, e.g. rows 3, 5 and 9 give
        /// "3,5,9".
        /// </summary>
        public string QueryQrID()
        {
            string strSql = "select ID from GSP_N_QualityReport";
            DataTable dt = dal.QuerySQL(strSql);
            string qrid = string.Empty;
            if (dt == null)//没有检验报告
                return qrid;
            for (int i=0;i<dt.Rows.Count;i++)
            {
                qrid = qrid + dt.Rows[i][0] + ",";
            }
            // The loop leaves a trailing comma after the last ID, and this cut removes it.
            qrid = qrid.Substring(0, qrid.Length - 1);
            return qrid;
        }
    }

   
}
