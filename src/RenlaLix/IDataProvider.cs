/*
 * A COM-imported interface, identified by its GUID, for data sources that give a cache key and a
 * download URL for a key list and read values back from a downloaded file.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenlaLix
{
    [ComImport]
    [Guid("58451B0E-10A7-44E4-B91A-A06E42A95575")]
    public interface IDataProvider
    {
        string GetDataKey(IList<string> keys);
        int GetDataFromFile(IList<string> keys, IDictionary<string, object> values, string fileName);
        string GetDataUrl(IList<string> keys);
    }
}
