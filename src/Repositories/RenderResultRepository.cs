/*
 * Stores rendered results as JSON rows keyed by a string cache key, along with the module, version
 * and content item they belong to. SetRenderResult writes a result by checking for the key first
 * and then inserting or updating. The other members invalidate or delete rows by module, version,
 * content item or result kind, each through its own stored procedure.
 */
using System;
using DotNetNuke.Framework;
using DotNetNuke.Data;
using Welsatix.StructuredContent.Visualizer.Components.Entities;
using DotNetNuke.Common.Utilities;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
	public class RenderResultRepository : ServiceLocator<IRenderResultRepository, RenderResultRepository>, IRenderResultRepository
	{
		private readonly DataProvider _dataProvider;

		public RenderResultRepository()
		{
			_dataProvider = DataProvider.Instance();
		}

		protected override Func<IRenderResultRepository> GetFactory()
		{
			return () => new RenderResultRepository();
		}

		public RenderResultMetadata GetRenderResultByKey(string key)
		{
			// CBO.FillObject gives null when the procedure returns no row, and SetRenderResult
			// relies on that to choose between insert and update.
			return CBO.FillObject<RenderResultMetadata>(_dataProvider.ExecuteReader("StructuredContent_Visualizers_RenderResult_GetRenderResultByKey", key));
		}

		public void SetRenderResult(int moduleId, int version, string key, RenderResult renderResult)
		{
			// The result is serialized once, before the branch, so both the insert and the update
			// store the same JSON.
			var jsonRenderResult = Json.Serialize(renderResult);

			if (GetRenderResultByKey(key) == null)
			{
				AddRenderResult(moduleId, version, key, renderResult.ContentItemId, jsonRenderResult);
			}
			else
			{
				// An update changes only the JSON for the key; moduleId, version and ContentItemId
				// are passed only when a new row is inserted.
				UpdateRenderResult(key, jsonRenderResult);
			}
		}

		private void AddRenderResult(int moduleId, int version, string key, string contentItemId, string jsonRenderResult)
		{
			// The scalar returned by the add procedure is read but not used here.
			_dataProvider.ExecuteScalar<int>("StructuredContent_Visualizers_RenderResult_Add", moduleId, version, key, contentItemId, jsonRenderResult);
		}

		public void RemoveContentItemRenderResult(int moduleId, int version, string contentItemId)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_DeleteByModuleIdVersionContentItemId", moduleId, version, contentItemId);
		}

		private void UpdateRenderResult(string key, string jsonRenderResult)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_Update", key, jsonRenderResult);
		}

		public void InvalidateAllRenderResult(int moduleId, int version)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_InvalidateAllByModuleIdVersion", moduleId, version);
		}

		/// <summary>
		/// Unlike RemoveContentItemRenderResult, this takes the content item id as a Guid instead
		/// of a string.
		/// </summary>
		public void InvalidateByModuleIdVersionContentItemId(int moduleId, int version, Guid itemId)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_InvalidateByModuleIdVersionContentItemId", moduleId, version, itemId);
		}

		public void InvalidateDetailsByModuleIdVersion(int moduleId, int version)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_InvalidateDetailsByModuleIdVersion", moduleId, version);
		}

		public void InvalidateListsByModuleIdVersion(int moduleId, int version)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_InvalidateListsByModuleIdVersion", moduleId, version);
		}

		public void RemoveRenderResult(int moduleId)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_DeleteByModuleId", moduleId);
		}

		public void RemoveRenderResult(int moduleId, int version)
		{
			_dataProvider.ExecuteNonQuery("StructuredContent_Visualizers_RenderResult_DeleteByModuleIdVersion", moduleId, version);
		}

		/// <summary>
		/// batchSize goes straight to the procedure, and the int returned is whatever scalar the
		/// procedure yields.
		/// </summary>
		public int UpdateCacheKeyBatch(int batchSize)
		{
		    return _dataProvider.ExecuteScalar<int>("StructuredContent_Visualizers_RenderResult_UpdateCacheKeyBatch", batchSize);
		}
	}
}
