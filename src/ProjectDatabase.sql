-- Schema of a project database (<project>\DB\<name>.db3): the tables and columns that the media
-- distribution reads and writes. GUID keys are stored as text.
CREATE TABLE PROJECT (PRJ_PK guid PRIMARY KEY, PRJ_Key text, PRJ_Type text, PRJ_Status integer, PRJ_Usage integer,
  PRJ_DefTemplate_REF guid, PRJ_MediaSetName text, PRJ_Path text, PRJ_MetaServerOrPath text,
  PRJ_MetaAuthentication integer, PRJ_MetaDatabaseType text, PRJ_MetaService text, PRJ_MetaDatabase text);
CREATE TABLE JOB (JOB_PK guid PRIMARY KEY, JOB_Key text, JOB_DefSectionTpl_REF guid, JOB_DefLateralTpl_REF guid, JOB_DefNodeTpl_REF guid);
CREATE TABLE JOBPOS (POS_PK guid PRIMARY KEY, POS_Deleted datetime);
CREATE TABLE OPERATOR (OP_PK guid PRIMARY KEY);
CREATE TABLE SECTION (OBJ_PK guid PRIMARY KEY, OBJ_Key text, OBJ_Type text, OBJ_Street text, OBJ_City text,
  OBJ_FromNode_REF guid, OBJ_ToNode_REF guid, OBJ_SortOrder integer);
CREATE TABLE SECINSP (INS_PK guid PRIMARY KEY, INS_Section_FK guid NOT NULL, INS_Key text, INS_Job_FK guid, INS_InspectionDir integer,
  INS_Operator_REF guid, INS_Present_REF guid, INS_Template_REF guid, INS_SortOrder integer);
CREATE TABLE SECOBS (OBS_PK guid PRIMARY KEY, OBS_Inspection_FK guid NOT NULL, OBS_Distance real, V_OBS_LaserScan bit NOT NULL DEFAULT 0);
CREATE TABLE SECOBSMM (OMM_PK guid PRIMARY KEY, OMM_Observation_FK guid NOT NULL, OMM_Type text, OMM_FilePath text, OMM_FileName text, OMM_TargetDisk text);
CREATE TABLE NODE (OBJ_PK guid PRIMARY KEY, OBJ_Key text, OBJ_Type text, OBJ_Street text, OBJ_City text, OBJ_SortOrder integer);
CREATE TABLE NODINSP (INS_PK guid PRIMARY KEY, INS_Node_FK guid NOT NULL, INS_Key text, INS_Job_FK guid,
  INS_Operator_REF guid, INS_Present_REF guid, INS_Template_REF guid, INS_SortOrder integer);
CREATE TABLE NODOBS (OBS_PK guid PRIMARY KEY, OBS_Inspection_FK guid NOT NULL, OBS_Depth real, V_OBS_LaserScan bit NOT NULL DEFAULT 0);
CREATE TABLE NODOBSMM (OMM_PK guid PRIMARY KEY, OMM_Observation_FK guid NOT NULL, OMM_Type text, OMM_FilePath text, OMM_FileName text, OMM_TargetDisk text);
CREATE TABLE DOCU (DOC_PK guid PRIMARY KEY, DOC_Key text, DOC_Type text, DOC_FileName text);
CREATE TABLE USRLIST (LIST_Name text, LIST_Item text, LIST_Internal text, LIST_SortOrder integer);
