/*
 * Builds and runs read queries for quality-report records and customer billing data through
 * DBHelper. Query assembles a filter clause from optional search terms, doubles each term's quotes
 * with EscapeSql, and joins the report table to product and area tables. QuerySQL runs
 * caller-supplied SQL text. QueryRecord calls a stored procedure with fixed arguments and keeps
 * only rows of one bill type.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Order.DAL
{
    /// <summary>
    /// 质控报告类
    /// </summary>
    public class QualityReport
    {
        /// <summary>
        /// Static, so it is shared by every instance; QueryRecord passes it by ref to the
        /// stored-procedure call, and any value that call assigns is seen by all instances.
        /// </summary>
        public static DBHelper.OutputParameter pOuts;


        public  DataTable Query(string id, string type, string patchCode, string QualityCode)

        {

            // " 1=1 " lets each optional condition begin with " and " whether or not earlier ones
            // were added; with all filters empty, every joined row is returned.
            StringBuilder szWhere = new StringBuilder(" 1=1 ");



            if (!string.IsNullOrEmpty(id))
            {
                // A type of "1" matches id against the product code; any other value, null
                // included, matches the product full name.
                if (type == "1")
                {
                    szWhere.Append(" and p.UserCode  like '%" + EscapeSql(id) + "%' ");
                }
                else
                {
                    szWhere.Append(" and p.FullName  like '%" + EscapeSql(id) + "%' ");
                }
            }
            if (!string.IsNullOrEmpty(patchCode))
            {
                szWhere.Append(" and qr.Jobnumber like '%" + EscapeSql(patchCode) + "%'");
            }
            if (!string.IsNullOrEmpty(QualityCode))
            {
                szWhere.Append(" and qr.UserCode like '%" + EscapeSql(QualityCode) + "%'");
            }
            StringBuilder strSql1 = new StringBuilder(" select   p.typeId ptypeid,p.UserCode UserCode,p.FullName cpfullname,p.Unit1 Unit,p.[Type],p.BarCode,qr.UserCode qualityCode,qr.Jobnumber,p.[Standard],qr.ID,cs.FullName csName from  GSP_N_QualityReport  qr ");
            // Left joins keep report rows that have no certificate link, product or area, leaving
            // those columns null.
            strSql1.Append("  left join  BasicCert bc " );
            strSql1.Append(" on  qr.ID  = bc.CertID " );
            strSql1.Append(" left join  ptype  p ");
            strSql1.Append("  on   p.Rec = bc.BasicID ");
            strSql1.Append("left join cstype cs on cs.Rec=p.Area ");
            strSql1.Append("where " ).Append(szWhere.ToString());
            
                DataTable dt = DBHelper.ExecuteDataTable(strSql1.ToString());
                return dt;
            



        }

        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value stays inside the LIKE literal, e.g. O'Neil
            // becomes O''Neil; Query only calls it after an IsNullOrEmpty check.
            return value.Replace("'", "''");
        }

        public DataTable QuerySQL(string strQuery)
        {
            DataTable dt = DBHelper.ExecuteDataTable( strQuery);
            // Returns null rather than an empty table when no rows match, so callers must check
            // for null.
            if (dt.Rows.Count>0 )  return dt;
            else  return null;
        }

        /// <summary>
        /// 获取科室领用金额，或者销售金额|客户余额查询
        /// </summary>
        /// <param name="szCustomerID">客户ID</param>
        /// <returns></returns>
        public List<DataRow> QueryRecord(string szCustomerID)
        {
            DBHelper.Parameter[] pars =
                         {
                              new DBHelper.Parameter("@btypeid", DbType.String,30,ParameterDirection.Input,szCustomerID),
                              new DBHelper.Parameter("@jsFlag", DbType.Int32 ,4,ParameterDirection.Input, 2),
                              new DBHelper.Parameter("@Dispflag", DbType.Int32 ,4,ParameterDirection.Input, 1),
                              new DBHelper.Parameter("@szAreaName", DbType.String,100,ParameterDirection.Input,""),
                              new DBHelper.Parameter("@begindate", DbType.String,50,ParameterDirection.Input,""),
                              new DBHelper.Parameter("@enddate", DbType.String,50,ParameterDirection.Input,DateTime.Now.ToString()),
                              new DBHelper.Parameter("@officeid", DbType.Int32,50,ParameterDirection.Input,0),
                              new DBHelper.Parameter("@loginuserid", DbType.String,50,ParameterDirection.Input,""),
                              new DBHelper.Parameter("@Mflag", DbType.Boolean,50,ParameterDirection.Input,false)
                          };

            // Takes the first result table and keeps rows whose billtype equals 11; fails if the
            // procedure returns no result set.
            List<DataRow> recordInfoEntityList = DBHelper.ExecuteStoredProcedureWithQuery("D_QueryJSDatas", ref pOuts, pars).Tables[0].Select("billtype=11").ToList();


            return recordInfoEntityList;


        }
    }
}
