// Stand-in for the platform permission service, not a rebuilt security server: a user's roles,
// their data rules and permitted organisations are read from small tables of the schema.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.Security
{
    /// <summary>
    /// Reads T_HOST_USERROLE (a user's roles), T_HOST_ROLEDATARULE (a role's data rules) and
    /// T_HOST_USERPERMISSIONORG (the organisations a user may use) of the context's database.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// The roles of the context's user. Roles have no state here, so includeDisabled
        /// changes nothing.
        /// </summary>
        public List<Role> GetUserRole(Context ctx, bool includeDisabled)
        {
            List<Role> roles = new List<Role>();
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx,
                "SELECT DISTINCT FROLEID FROM T_HOST_USERROLE WHERE FUSERID = @UserId ORDER BY FROLEID",
                null, null, CommandType.Text, new SqlParam("@UserId", KDDbType.Int64, ctx.UserId)))
            {
                roles.Add(new Role { Id = Convert.ToInt64(row["FROLEID"]) });
            }
            return roles;
        }

        /// <summary>
        /// The data rules the roles have on a base data form (baseDataFormId) as the form formId
        /// uses it, in role order; each filter is in the base data form's field keys.
        /// </summary>
        public HashSet<OrgIdDataRule> GetBaseDataDataRuleInfo(Context ctx, string formId, string baseDataFormId, HashSet<long> roleIds)
        {
            HashSet<OrgIdDataRule> rules = new HashSet<OrgIdDataRule>();
            if (roleIds == null || roleIds.Count == 0)
            {
                return rules;
            }
            List<SqlParam> parameters = new List<SqlParam>
            {
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@BaseDataFormId", KDDbType.String, baseDataFormId)
            };
            List<string> names = new List<string>();
            foreach (long roleId in roleIds)
            {
                names.Add("@Role" + names.Count);
                parameters.Add(new SqlParam(names[names.Count - 1], KDDbType.Int64, roleId));
            }
            string sql = string.Format("SELECT FORGID, FFILTERSTRING FROM T_HOST_ROLEDATARULE WHERE FFORMID = @FormId"
                + " AND FBASEDATAFORMID = @BaseDataFormId AND FROLEID IN ({0}) ORDER BY FROLEID", string.Join(",", names));
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, parameters.ToArray()))
            {
                string filter = Convert.ToString(row["FFILTERSTRING"]);
                rules.Add(new OrgIdDataRule
                {
                    OrgId = row["FORGID"] is DBNull ? 0 : Convert.ToInt64(row["FORGID"]),
                    DataRule = string.IsNullOrWhiteSpace(filter) ? null : new DataRule { FilterString = filter }
                });
            }
            return rules;
        }

        /// <summary>
        /// The organisations the context's user may use for a permission item of a business
        /// object.
        /// </summary>
        public List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            List<long> orgIds = new List<long>();
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx,
                "SELECT DISTINCT FORGID FROM T_HOST_USERPERMISSIONORG WHERE FUSERID = @UserId AND FOBJECTID = @ObjectId"
                + " AND FPERMISSIONITEMID = @ItemId ORDER BY FORGID",
                null, null, CommandType.Text,
                new SqlParam("@UserId", KDDbType.Int64, ctx.UserId),
                new SqlParam("@ObjectId", KDDbType.String, businessObject.Id),
                new SqlParam("@ItemId", KDDbType.String, permissionItemId)))
            {
                orgIds.Add(Convert.ToInt64(row["FORGID"]));
            }
            return orgIds;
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
