// Stand-in for the platform ORM rows (Kingdee.BOS.Orm.DataEntity): one object per row or business
// object, its properties looked up without regard to case.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Orm.DataEntity
{
    [Serializable]
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property that the object does not hold reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            get { object value; return _values.TryGetValue(propertyName, out value) ? value : null; }
            set { _values[propertyName] = value; }
        }

        public bool Contains(string propertyName)
        {
            return _values.ContainsKey(propertyName);
        }
    }

    [Serializable]
    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection()
        {
        }

        public DynamicObjectCollection(IEnumerable<DynamicObject> items)
            : base(items)
        {
        }

        /// <summary>
        /// Orders the objects by a key with the given comparer, or the default one when null.
        /// </summary>
        public void Sort<TKey>(Func<DynamicObject, TKey> keySelector, IComparer<TKey> comparer)
        {
            List<DynamicObject> sorted = new List<DynamicObject>(System.Linq.Enumerable.OrderBy(this, keySelector, comparer ?? Comparer<TKey>.Default));
            Clear();
            AddRange(sorted);
        }
    }
}
