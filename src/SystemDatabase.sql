-- Schema of the system database (WCSYS.DB3): the tables and columns that the media distribution
-- reads and writes. GUID keys are stored as text.
CREATE TABLE SYSTPL (TPL_PK guid PRIMARY KEY);
CREATE TABLE PROGVIEW (PV_PK guid PRIMARY KEY, PV_Key text);
CREATE TABLE SYSCOL (COL_Template_FK guid NOT NULL, COL_ProgView_FK guid NOT NULL, COL_Bound_Column text, COL_DataSource text);
CREATE TABLE SYSLIST (LIST_Name text, LIST_Item text, LIST_Internal text, LIST_SortOrder integer);
CREATE TABLE PROJDIR (PDIR_PK guid PRIMARY KEY, PDIR_Key text, PDIR_Type text, PDIR_Status integer, PDIR_Usage integer,
  PDIR_GlobalVisible bit, PDIR_WebVisible bit, PDIR_ServerOrPath text, PDIR_Database text, PDIR_Workstation_ID guid,
  PDIR_DatabaseType text, PDIR_Authentication integer, PDIR_GUID_REF guid, PDIR_Owner text, PDIR_LastUsedBy text);
CREATE TABLE METADIR (MDIR_PK guid PRIMARY KEY);
