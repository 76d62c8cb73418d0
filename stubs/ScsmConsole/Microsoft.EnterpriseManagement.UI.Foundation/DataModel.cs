// Stands in for the SCSM console's data model (Microsoft.EnterpriseManagement.UI.DataModel): the property bag
// through which forms, wizards and tasks read and write SDK instances, and the key/value pair of its lists.
namespace Microsoft.EnterpriseManagement.UI.DataModel
{
    public interface IDataItem
    {
        object this[string propertyName] { get; set; }

        bool HasProperty(string propertyName);
    }

    public class Pair<TKey, TValue>
    {
        public Pair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
