/*
 * Supplies ExpNode.Eval with one item's values for one user by calling ICoreBase.GetData. The
 * context used is the field's own if it has one, otherwise the item's, otherwise the one passed
 * in, which may be null. Comparers come per field name from Cluster.SortItem.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lanralin.Core
{
	public class ExpNodeClasterDataField : IExpNodeDataField
	{
		private ICoreBase m_Core;
		private Item m_Item;
		private string m_UserId;
		private Context m_Context;
		
		
		public ExpNodeClasterDataField(ICoreBase core, string userId, Item item, Context context)
		{
			m_Core = core;
			m_UserId = userId;
			m_Item = item;
			m_Context = context;
		}
		public ExpNodeClasterDataField(ICoreBase core, string userId, Item item)
			: this(core, userId, item, null)
		{
		}

		#region IExpNodeDataField Members

		public object GetData(Field field)
		{
			Context context = m_Context;
			if (field != null && field.Context != null)
			{
				context = field.Context;
			}
			else if (m_Item != null && m_Item.Context != null)
			{
				context = m_Item.Context;
			}
			return m_Core.GetData(m_UserId, m_Item, field, context);
		}
		public IComparer GetComparer(string field)
        {
            return Cluster.SortItem.GetFieldComparer(field);
        }
		#endregion

	}
}
