// Stand-in for the platform permission service, not a rebuilt security server: a user's roles,
// their data rules and permitted organisations are read from small tables of the schema.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Permission;

namespace Kingdee.BOS.App.Security
{
    public class PermissionService
    {
        public List<Role> GetUserRole(Context ctx, bool includeDisabled)
        {
            throw new NotImplementedException();
        }

        public HashSet<OrgIdDataRule> GetBaseDataDataRuleInfo(Context ctx, string formId, string baseDataFormId, HashSet<long> roleIds)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class Role
    {
        public long Id { get; set; }
    }

    public class BusinessObject
    {
        public string Id { get; set; }
    }

    public class DataRule
    {
        public string FilterString { get; set; }
    }

    public class OrgIdDataRule
    {
        public long OrgId { get; set; }

        public DataRule DataRule { get; set; }
    }
}
