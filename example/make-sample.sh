#!/usr/bin/env bash
# Makes a small sample input for the example in the folder given (default: ./sample): an installed
# program and its data (with the system database made from src/SystemDatabase.sql), an autorun
# folder, and the project "Demo" (its database made from src/ProjectDatabase.sql) with pictures, a
# video with its companions, a scan folder and a report.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-sample}
rm -rf "$out"
mkdir -p "$out" && cd "$out"

blob() { mkdir -p "$(dirname "$1")"; head -c "$2" /dev/zero | tr '\0' "${3:-x}" > "$1"; }

# The installed program (program folder) and its data (data folder).
blob program/ValvaRiaVX/ValvaRiaVX.exe 20000
blob program/ValvaRiaVX/ValvaRiaVX.exe.config 300
blob program/Assemblies/TORLATIX.Core.dll 10000
mkdir -p data/Common/Resources/sqlCE data/ValvaRiaVX/Config
sqlite3 data/Common/Resources/sqlCE/WCSYS.DB3 < "$here/../src/SystemDatabase.sql"
sqlite3 data/Common/Resources/sqlCE/WCSYS.DB3 <<'SQL'
INSERT INTO SYSTPL VALUES ('11111111-0000-0000-0000-000000000001'), ('11111111-0000-0000-0000-000000000002');
INSERT INTO PROGVIEW VALUES ('22222222-0000-0000-0000-000000000001', 'detail_s');
INSERT INTO SYSCOL VALUES ('11111111-0000-0000-0000-000000000001', '22222222-0000-0000-0000-000000000001', 'OBJ_Material', 'Materials');
INSERT INTO SYSLIST VALUES ('Materials', 'Concrete', 'CO', 1), ('Retired', 'Old entry', 'OL', 1);
INSERT INTO PROJDIR (PDIR_PK, PDIR_Key) VALUES ('33333333-0000-0000-0000-000000000001', 'Another project');
SQL
cat > data/ValvaRiaVX/Config/Program.config <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<Config>
  <Section name="Settings">
    <Key name="ValvaRiaWebUser" list="false"><Value>inspector</Value></Key>
  </Section>
  <Section name="Media_Naming_Default]">
    <Key name="SectionPicture_1" list="true"><Value>STR</Value><Value>Pic_</Value><Value>True</Value><Value>1</Value></Key>
    <Key name="SectionPicture_2" list="true"><Value>FLD</Value><Value>[OBJ_Key]</Value><Value>True</Value><Value>2</Value></Key>
    <Key name="SectionPicture_3" list="true"><Value>CNT</Value><Value>_000[1-999]</Value><Value>True</Value><Value>3</Value></Key>
  </Section>
</Config>
XML

# The autorun folder: the files for the disk root sit under its MediaDistribution folder.
blob autorun/ValvaRiaVX.exe.config 400
blob autorun/dataroot.vx 50
blob autorun/MediaDistribution/autorun.inf 60

# The project.
db=Projects/Demo/DB/Demo.db3
mkdir -p Projects/Demo/DB
sqlite3 "$db" < "$here/../src/ProjectDatabase.sql"
: > Projects/Demo/DB/Demo_Meta.db3
sqlite3 "$db" <<'SQL'
INSERT INTO PROJECT (PRJ_PK, PRJ_Key, PRJ_Type, PRJ_DefTemplate_REF) VALUES ('aaaaaaaa-0000-0000-0000-000000000001', 'Demo', 'SEW', '11111111-0000-0000-0000-000000000001');
INSERT INTO JOB (JOB_PK, JOB_Key) VALUES ('bbbbbbbb-0000-0000-0000-000000000001', 'Job 2026');
INSERT INTO SECTION (OBJ_PK, OBJ_Key, OBJ_Type, OBJ_Street, OBJ_City, OBJ_SortOrder) VALUES
  ('cccccccc-0000-0000-0000-000000000001', 'MH01-MH02', 'SEC', 'Main Street', 'Springfield', 1),
  ('cccccccc-0000-0000-0000-000000000002', 'MH02-MH03', 'SEC', 'Main Street', 'Springfield', 2);
INSERT INTO SECINSP (INS_PK, INS_Section_FK, INS_Key, INS_Job_FK, INS_SortOrder) VALUES
  ('dddddddd-0000-0000-0000-000000000001', 'cccccccc-0000-0000-0000-000000000001', 'I-1', 'bbbbbbbb-0000-0000-0000-000000000001', 1),
  ('dddddddd-0000-0000-0000-000000000002', 'cccccccc-0000-0000-0000-000000000002', 'I-2', 'bbbbbbbb-0000-0000-0000-000000000001', 2);
INSERT INTO SECOBS (OBS_PK, OBS_Inspection_FK, OBS_Distance) VALUES
  ('eeeeeeee-0000-0000-0000-000000000001', 'dddddddd-0000-0000-0000-000000000001', 0),
  ('eeeeeeee-0000-0000-0000-000000000002', 'dddddddd-0000-0000-0000-000000000002', 0);
INSERT INTO SECOBSMM (OMM_PK, OMM_Observation_FK, OMM_Type, OMM_FilePath, OMM_FileName) VALUES
  ('ffffffff-0000-0000-0000-000000000001', 'eeeeeeee-0000-0000-0000-000000000001', 'PI1', NULL, 'p1.jpg'),
  ('ffffffff-0000-0000-0000-000000000002', 'eeeeeeee-0000-0000-0000-000000000001', 'PI1', NULL, 'p2.jpg'),
  ('ffffffff-0000-0000-0000-000000000003', 'eeeeeeee-0000-0000-0000-000000000001', 'CLI', NULL, 'v1.mpg'),
  ('ffffffff-0000-0000-0000-000000000004', 'eeeeeeee-0000-0000-0000-000000000001', 'SCA', 'Scan1', NULL),
  ('ffffffff-0000-0000-0000-000000000005', 'eeeeeeee-0000-0000-0000-000000000002', 'PI1', NULL, 'p3.jpg');
INSERT INTO DOCU VALUES ('99999999-0000-0000-0000-000000000001', 'Overview', 'PRJ_PI', 'overview.jpg');
SQL
blob Projects/Demo/Picture/Sec/p1.jpg 250000
blob Projects/Demo/Picture/Sec/p2.jpg 250000
blob Projects/Demo/Picture/Sec/p3.jpg 250000
blob Projects/Demo/Picture/Project/overview.jpg 30000
blob Projects/Demo/Video/Sec/v1.mpg 200000
blob Projects/Demo/Video/Sec/v1.txt 100
blob Projects/Demo/Video/Sec/v1.csv 100
blob Projects/Demo/Module/ScanEx/Scan1/front.scn 50000
blob Projects/Demo/Module/ScanEx/Scan1/back.scn 50000
blob Projects/Demo/Misc/Report/report.pdf 20000
blob Projects/Demo/Misc/notes.txt 500
echo "Sample input made in $(pwd)"
