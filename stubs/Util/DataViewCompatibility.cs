// Stand-in for .NET Framework's DataTableExtensions.AsDataView, which Mono does not support ("not
// supported on this platform"): an extension in an enclosing namespace of the project, so the
// project's calls bind to it.
using System.Data;

namespace Kingdee.BOS
{
    public static class DataViewCompatibility
    {
        public static DataView AsDataView(this DataTable table)
        {
            return new DataView(table);
        }
    }
}
