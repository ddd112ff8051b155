/*
 * Turns a field's stored internal value into display text, using value lists tied to the columns
 * of a renaming template. When constructed with a user database, it resolves the template id,
 * loads that template's columns that have a data source from the system database, and then builds
 * valueList from user lists, with system lists filling any names the user lists lack.
 * GetCorrectValue picks a data source for the field according to whether the object is a section
 * type, a node type or another type. GetValueFromDataSource then maps the raw value through that
 * list. The raw text is returned whenever no column, list or matching item exists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;

using TORLATIX.Core;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.Data.EF;

namespace TORLATIX.ValvaRia.MediaDistribution.MediaRenaming
{
	public class TemplateService : ITemplateService
	{
		class ColumnBoundItem
		{
			public string BoundColumnName { get; set; }
			public string DataSourceName { get; set; }
			public string ViewName { get; set; }
		}

		class DataSourceListItem
		{
			public string Item { get; set; }
			public string Internal { get; set; }
		}

		/// <summary>
		/// A null user database skips all loading, so every lookup returns raw values.
		/// </summary>
		private Database.UserDatabase userDb;
		private Database.SystemDatabase systemDb;
		/// <summary>
		/// Stays null until a template is resolved and loaded; GetCorrectValue treats null as
		/// having no translations.
		/// </summary>
		private IList<ColumnBoundItem> columnDefinitions = null;
		/// <summary>
		/// Maps a data source name to its items in sort order; a user list wins over a system list
		/// with the same name.
		/// </summary>
		private Dictionary<string, ICollection<DataSourceListItem>> valueList;

		/// <summary>
		/// A data source name starting with a node prefix is never used for section objects, and
		/// one starting with a section prefix is never used for node objects.
		/// </summary>
		private const string NODE_DETAIL_ENTITY_PREFIX = "detail_n";
		private const string NODE_GRID_ENTITY_PREFIX = "grid_n";
		private const string SECTION_DETAILS_ENTITY_PREFIX = "detail_s";
		private const string SECTION_GRID_ENTITY_PREFIX = "grid_s";

		public Guid TemplateId { get; set; }

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="defTemplate">Identifier of a template used for file renaming.</param>
		public TemplateService(Database.UserDatabase userDatabase, Database.SystemDatabase systemDatabase, Guid? defTemplate = null)
		{
			userDb = userDatabase;
			systemDb = systemDatabase;

			if (userDb != null)
			{
				Initialize(defTemplate);
			}
		}

		/// <summary>
		/// Loads column datasources from selected template.
		/// </summary>
		private void Initialize(Guid? defTemplate)
		{
			// Any exception is swallowed, so a failed load keeps whatever was built; lookups fall
			// back to raw values where columns or lists are missing.
			try
			{
				this.valueList = new Dictionary<string, ICollection<DataSourceListItem>>();

				if (defTemplate != null)
				{
					this.TemplateId = defTemplate.GetValueOrDefault();
				}
				else
				{
					// Without an explicit template, the default comes from the first project row
					// the query returns; if there is none, loading stops and columnDefinitions
					// stays null.
					PROJECT project = this.userDb.Entity.PROJECT.FirstOrDefault();
					if (project == null || !project.PRJ_DefTemplate_REF.HasValue)
						return;
					this.TemplateId = project.PRJ_DefTemplate_REF.Value;
				}

				//Assign value list values
				InitializeColumnDatasources();
				InitializeValueList();
			}
			catch {}
		}


		private void InitializeValueList()
		{
			// Each data source name appears once, so the Add calls below cannot meet a duplicate
			// key.
			string[] dataSourceList = columnDefinitions.DistinctBy(f => f.DataSourceName).Select(f => f.DataSourceName).ToArray();
			var userValueListColumns = userDb.Entity.USRLIST.Where(f => dataSourceList.Contains(f.LIST_Name));
			List<dynamic> result = userValueListColumns.Select(o => new
			{
				LIST_Name = o.LIST_Name,
				LIST_Item = o.LIST_Item,
				LIST_Internal = o.LIST_Internal,
				LIST_SortOrder = o.LIST_SortOrder
			}).ToList<dynamic>();

			if (result.Count > 0)
			{
				foreach (string item in dataSourceList)
				{
					// Sorting by sort order matters because GetValueFromDataSource takes the first
					// item whose internal value matches.
					List<DataSourceListItem> listItemValue = result.
						Where(f => f.LIST_Name == item).
						OrderBy(f => f.LIST_SortOrder).
						Select(f => new DataSourceListItem()
						{
							Item = f.LIST_Item,
							Internal = f.LIST_Internal
						}).ToList();

					if (listItemValue.Count > 0)
					{
						this.valueList.Add(item, listItemValue);
					}
				}
			}

			// System lists only fill names that got no user items at all; they are never merged
			// into an existing user list.
			var systemListColumns = systemDb.Entity.SYSLIST.Where(f => dataSourceList.Contains(f.LIST_Name));
			result = systemListColumns.Select(o => new
			{
				LIST_Name = o.LIST_Name,
				LIST_Item = o.LIST_Item,
				LIST_Internal = o.LIST_Internal,
				LIST_SortOrder = o.LIST_SortOrder
			}).ToList<dynamic>();

			if (result.Count > 0)
			{
				foreach (string item in dataSourceList)
				{
					if (!this.valueList.ContainsKey(item))
					{
						List<DataSourceListItem> listItemValue = result.
							Where(f => f.LIST_Name == item).
							OrderBy(f => f.LIST_SortOrder).
							Select(f => new DataSourceListItem()
							{
								Item = f.LIST_Item,
								Internal = f.LIST_Internal
							}).ToList();

						if (listItemValue.Count > 0)
						{
							this.valueList.Add(item, listItemValue);
						}
					}
				}
			}
		}

		/// <summary>
		/// Initialize used data source.
		/// </summary>
		private void InitializeColumnDatasources()
		{
			// The inner join drops columns whose view row is missing; only columns of the current
			// template that have a data source are kept, ordered by bound column name.
			columnDefinitions = (from syscol in systemDb.Entity.SYSCOL
				join progView in systemDb.Entity.PROGVIEW on syscol.COL_ProgView_FK equals progView.PV_PK
				where syscol.COL_Template_FK == TemplateId && !string.IsNullOrEmpty(syscol.COL_DataSource)
					select new ColumnBoundItem()
					{
						BoundColumnName = syscol.COL_Bound_Column,
						DataSourceName = syscol.COL_DataSource,
						ViewName = progView.PV_Key
					}).OrderBy(f => f.BoundColumnName).ToList();
		}

		/// <summary>
		/// Resolves a field to its display text; section types are tried first, then node types,
		/// then, for other types, any column bound to the field.
		/// </summary>
		public string GetCorrectValue(string fieldName, BaseObjects source)
		{
			//If the list columns are not initialized or there is no list for requested field
			if (columnDefinitions == null || columnDefinitions.All(f => f.BoundColumnName != fieldName))
				return String.Format("{0}", source[fieldName]);

			string dataSourceName;

			// For a section object, only data sources without a node prefix are considered; for
			// other objects this returns null.
			dataSourceName = ExtractDataSourceNameForSections(fieldName, source);

			if (dataSourceName != null)
				return GetValueFromDataSource(dataSourceName, fieldName, source);

			// The node check mirrors the section check, excluding data sources with a section
			// prefix.
			dataSourceName = ExtractDataSourceNameForNodes(fieldName, source);

			if (dataSourceName != null)
				return GetValueFromDataSource(dataSourceName, fieldName, source);

			// Section and node objects never fall back to an arbitrary bound column. For example,
			// a section field bound only to a data source starting with "detail_n" returns its raw
			// value.
			if (!IsSectionType(source.GetType()) && !IsNodeType(source.GetType()))
				dataSourceName = ExtractDataSourceNameForObject(fieldName);

			if (dataSourceName != null)
				return GetValueFromDataSource(dataSourceName, fieldName, source);

			return String.Format("{0}", source[fieldName]);
		}

		private string GetValueFromDataSource(string dataSourceName, string fieldName, BaseObjects source)
		{
			// Formatting null yields an empty string, which can still match an item with an empty
			// internal value. With an item Internal "1", Item "Good", a stored 1 becomes "Good"
			// while 5 stays "5".
			string rawValue = String.Format("{0}", source[fieldName]);
			if (!this.valueList.ContainsKey(dataSourceName))
				return rawValue;

			DataSourceListItem listItem = this.valueList[dataSourceName].FirstOrDefault(f => f.Internal == rawValue);

			if (listItem == null)
				return rawValue;

			return listItem.Item;
		}

		private string ExtractDataSourceNameForObject(string fieldName)
		{
			// Takes the first bound column in name order, regardless of prefix.
			ColumnBoundItem column = columnDefinitions.
				FirstOrDefault(f => f.BoundColumnName == fieldName);

			if (column != null)
				return column.DataSourceName;

			return null;
		}

		/// <summary>
		/// These are exact type comparisons, so a subclass of these types is not treated as a
		/// section type.
		/// </summary>
		private static bool IsSectionType(Type type)
		{
			return type == typeof(SecInspection) ||
				type == typeof(Section) ||
				type == typeof(SecObservation) ||
				type == typeof(SecObsMM);
		}

		/// <summary>
		/// As with sections, only these exact types count as node types.
		/// </summary>
		private static bool IsNodeType(Type type)
		{
			return type == typeof(NodeInspection) ||
				type == typeof(Node) ||
				type == typeof(NodeObservation) ||
				type == typeof(NodeObsMM);
		}

		private string ExtractDataSourceNameForSections(string fieldName, BaseObjects source)
		{
			if (IsSectionType(source.GetType()))
			{
				var findSource = columnDefinitions.
					FirstOrDefault(f => !f.DataSourceName.StartsWith(NODE_DETAIL_ENTITY_PREFIX) && !f.DataSourceName.StartsWith(NODE_GRID_ENTITY_PREFIX) &&
						f.BoundColumnName == fieldName);

				if (findSource != null)
					return findSource.DataSourceName;
			}

			return null;
		}

		private string ExtractDataSourceNameForNodes(string fieldName, BaseObjects source)
		{
			if (IsNodeType(source.GetType()))
			{
				var findSource = columnDefinitions.
					FirstOrDefault(f => !f.DataSourceName.StartsWith(SECTION_DETAILS_ENTITY_PREFIX) && !f.DataSourceName.StartsWith(SECTION_GRID_ENTITY_PREFIX) &&
						f.BoundColumnName == fieldName);

				if (findSource != null)
					return findSource.DataSourceName;
			}

			return null;
		}
	}
}
