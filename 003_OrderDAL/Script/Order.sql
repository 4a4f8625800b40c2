-- Order.DAL 和 Order.BLL 的查询所用的表、视图和存储过程
CREATE DATABASE OrderDB
GO
USE OrderDB
GO
CREATE TABLE ptype (Rec int PRIMARY KEY, typeId nvarchar(50), UserCode nvarchar(50), FullName nvarchar(100), [Standard] nvarchar(100), [Type] nvarchar(50), Unit1 nvarchar(10), BarCode nvarchar(50), Area int);
CREATE TABLE btype (Rec int PRIMARY KEY, typeId nvarchar(50), UserCode nvarchar(50), FullName nvarchar(100));
CREATE TABLE cstype (Rec int PRIMARY KEY, FullName nvarchar(100));
CREATE TABLE BillIndex (BillID int PRIMARY KEY, BillCode nvarchar(50), BRec int, billtype int);
CREATE TABLE BillDetail (BillID int, PRec int, Jobnumber nvarchar(50), CheckReportNo nvarchar(50));
CREATE TABLE GSP_N_QualityReport (ID int PRIMARY KEY, FullName nvarchar(100), UserCode nvarchar(50), Jobnumber nvarchar(50), OutFactoryDate datetime, cydate datetime, qfdate datetime, afdw nvarchar(100));
CREATE TABLE BasicCert (ID int PRIMARY KEY, BasicID int, CertID int);
CREATE TABLE MultImage (ord int PRIMARY KEY, TypeChar int, typeRec int, Guid uniqueidentifier);
CREATE TABLE xw_image (Photo image, ord int);
CREATE TABLE sysdata (SubName nvarchar(50), SubValue nvarchar(100));
GO
-- 销售单（X）和送货单（P）的明细
CREATE VIEW vSaleBill AS SELECT d.BillID, d.PRec, d.Jobnumber, d.CheckReportNo FROM BillDetail d INNER JOIN BillIndex b ON b.BillID = d.BillID WHERE b.BillCode LIKE 'X%'
GO
CREATE VIEW vSendBill AS SELECT d.BillID, d.PRec, d.Jobnumber, d.CheckReportNo FROM BillDetail d INNER JOIN BillIndex b ON b.BillID = d.BillID WHERE b.BillCode LIKE 'P%'
GO
-- 往来单位的单据，billtype 为单据类型
CREATE PROCEDURE D_QueryJSDatas @btypeid nvarchar(30), @jsFlag int, @Dispflag int, @szAreaName nvarchar(100), @begindate nvarchar(50), @enddate nvarchar(50), @officeid int, @loginuserid nvarchar(50), @Mflag bit
AS
SELECT b.BillID, b.BillCode, b.billtype, d.FullName FROM BillIndex b INNER JOIN btype d ON d.Rec = b.BRec WHERE d.typeId = @btypeid
GO
