-- The product's own tables in the company database: IST sites (M16) and project parameters.
CREATE TABLE obdavioSOPTB00029_IST_Sites (LOCNCODE CHAR(11) NOT NULL, VENDORID CHAR(15), CUSTNMBR CHAR(15), DOCID CHAR(15),
    obdavioFLDL_IST_StkShortOpt SMALLINT);
CREATE TABLE obdavioSYTB00001_TNPAR (obdavioFLST_ProjectID CHAR(5) NOT NULL, obdavioFLST_ParameterID CHAR(31) NOT NULL, IntegerValue INT);
