/*
 * A list of chart points that serializes as a data-contract collection, with a copy that drops
 * null entries and an in-place sort by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [CollectionDataContract(Namespace = "")]
    public class ChartPointInfoList : System.Collections.Generic.List<ChartPointInfo>, ICloneable
    {
        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// The new list holds the same ChartPointInfo objects, not clones; nulls are dropped, so
        /// [a, null, b] gives [a, b].
        /// </summary>
        public ChartPointInfoList Clone()
        {
            ChartPointInfoList cplist = new ChartPointInfoList();
            for (int i = 0; i < Count; ++i)
            {
                ChartPointInfo cpi = this[i];
                if (cpi != null)
                {
                    cplist.Add(cpi);
                }
            }
            return cplist;
        }

        #endregion

        public void SortTime()
        {
            if (Count == 0)
            {
                return;
            }
            // OrderBy is stable, so points with equal Time keep their relative order. The result
            // is materialized with ToList before Clear because OrderBy reads this list lazily.
            IEnumerable<ChartPointInfo> sorted = this.OrderBy(pi => pi.Time);
            if (sorted != null)
            {
                var chp = sorted.ToList();
                this.Clear();
                for (int i = 0; i < chp.Count; ++i)
                {
                    this.Add(chp[i]);
                }
            }
        }       
    }
}
