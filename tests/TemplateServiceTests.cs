/*
 * Tests TemplateService.GetCorrectValue, which turns a column value into list text through the
 * data source bound to that column in the template. Each test builds a project database and a
 * system database in its own folder. Bind links a view's column to a list under m_template, and
 * Open wraps the two files in UserDatabase and SystemDatabase. The connectors opened are collected
 * in m_open and closed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLATIX.Data;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.Database;
using TORLATIX.ValvaRia.MediaDistribution.MediaRenaming;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class TemplateServiceTests : IDisposable
    {
        private readonly string m_folder = TestData.NewFolder();
        private readonly string m_project;
        private readonly string m_system;
        private readonly Guid m_template = Guid.NewGuid();
        /// <summary>
        /// Every connector Open makes is kept here so that Dispose can close it.
        /// </summary>
        private readonly List<DataConnector> m_open = new List<DataConnector>();

        public TemplateServiceTests()
        {
            m_project = TestData.CreateDatabase(Path.Combine(m_folder, "Project.db3"), "ProjectDatabase.sql");
            m_system = TestData.CreateDatabase(Path.Combine(m_folder, "WCSYS.DB3"), "SystemDatabase.sql");
        }

        public void Dispose()
        {
            m_open.ForEach(c => c.Close());
        }

        /// <summary>
        /// Adds a PROGVIEW row for the view and a SYSCOL row that binds the column to the data
        /// source under m_template.
        /// </summary>
        private void Bind(string view, string column, string dataSource)
        {
            Guid pv = Guid.NewGuid();
            TestData.Execute(m_system, "INSERT INTO PROGVIEW VALUES (@p0, @p1)", pv, view);
            TestData.Execute(m_system, "INSERT INTO SYSCOL VALUES (@p0, @p1, @p2, @p3)", m_template, pv, column, dataSource);
        }

        private TemplateService Open(Guid? template, out UserDatabase userDb)
        {
            m_open.Add(new DataConnector(DatabaseType.SQLite, m_folder, "Project.db3"));
            m_open.Add(new DataConnector(DatabaseType.SQLite, m_folder, "WCSYS.DB3"));
            // The user database uses the first connector opened by this call; Open is called once
            // per test.
            userDb = new UserDatabase(new DataConnector(m_open[0], "WCUSER", true));
            return new TemplateService(userDb, new SystemDatabase(new DataConnector(m_open[1], "WCSYS", true)), template);
        }

        [Fact]
        public void DefaultTemplateGivesUserListTextOrRawValue()
        {
            // The service is opened with a null template here, so the binding is reached only
            // through this project's default template.
            TestData.Execute(m_project, "INSERT INTO PROJECT (PRJ_PK, PRJ_DefTemplate_REF) VALUES (@p0, @p1)", Guid.NewGuid(), m_template);
            TestData.Execute(m_project, "INSERT INTO SECTION (OBJ_PK, OBJ_Key, OBJ_Type) VALUES (@p0, 'S1', '1'), (@p1, 'S2', '9')", Guid.NewGuid(), Guid.NewGuid());
            TestData.Execute(m_project, "INSERT INTO USRLIST VALUES ('SecType', 'User pipe', '1', 1)");
            TestData.Execute(m_system, "INSERT INTO SYSLIST VALUES ('SecType', 'System pipe', '1', 1)");
            // S1's type '1' has an item in both the user list and the system list, and S2's type
            // '9' has an item in neither.
            Bind("grid_s", "OBJ_Type", "SecType");

            TemplateService service = Open(null, out UserDatabase userDb);
            // Ordered by key, so S1 comes first.
            string[] values = userDb.SECTIONS(orderBy: "T0.OBJ_Key").Select(s => service.GetCorrectValue("OBJ_Type", new Section(s))).ToArray();
            // The user list text wins over the system one, and a value with no list item comes
            // back unchanged.
            Assert.Equal(new[] { "User pipe", "9" }, values);
        }

        [Fact]
        public void NodeRecordSkipsSectionDataSource()
        {
            TestData.Execute(m_project, "INSERT INTO NODE (OBJ_PK, OBJ_Key, OBJ_Type) VALUES (@p0, 'N1', '1')", Guid.NewGuid());
            TestData.Execute(m_system, "INSERT INTO SYSLIST VALUES ('detail_sType', 'Section pipe', '1', 1), ('detail_nType', 'Shaft', '1', 1)");
            // The same column is bound in a section view and in a node view.
            Bind("detail_s", "OBJ_Type", "detail_sType");
            Bind("detail_n", "OBJ_Type", "detail_nType");

            TemplateService service = Open(m_template, out UserDatabase userDb);
            // The node record takes its text from the node view's list, "Shaft", and not from the
            // section one.
            Assert.Equal("Shaft", service.GetCorrectValue("OBJ_Type", new Node(userDb.NODES().Single())));
        }
    }
}
