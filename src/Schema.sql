-- The tables, views and preset rows that the library reads, for the SQLite stand-in of the
-- platform database. Run once on a new database file.

-- [db] tables read by the project's own SQL ---------------------------------------------------



-- [db] end ------------------------------------------------------------------------------------



-- [forms] tables behind the forms the view and query services load ----------------------------



-- [forms] end ---------------------------------------------------------------------------------



-- [host] tables of the host service stand-ins --------------------------------------------------

-- User parameters (IUserParameterService.Load): the value a user saved for a form, or a
-- parameter name, and a key ('' when the caller gives none).
CREATE TABLE T_HOST_USERPARAMETER (FUSERID INTEGER, FFORMID TEXT, FKEY TEXT, FVALUE TEXT);

-- Permissions (PermissionService): a user's roles; a role's data rules on a base data form
-- (FBASEDATAFORMID) as a form (FFORMID) uses it, each a filter in the base data form's field
-- keys; the organisations a user may use for a business object's permission item.
CREATE TABLE T_HOST_USERROLE (FUSERID INTEGER, FROLEID INTEGER);
CREATE TABLE T_HOST_ROLEDATARULE (FROLEID INTEGER, FFORMID TEXT, FBASEDATAFORMID TEXT, FORGID INTEGER, FFILTERSTRING TEXT);
CREATE TABLE T_HOST_USERPERMISSIONORG (FUSERID INTEGER, FOBJECTID TEXT, FPERMISSIONITEMID TEXT, FORGID INTEGER);

-- Reports (IKDSReportInfoService): each report's binary serialised image in base 64, by id.
CREATE TABLE T_HOST_REPORT (FRPTID TEXT PRIMARY KEY, FDATA TEXT);

-- [host] end ----------------------------------------------------------------------------------



-- [functions] tables of the custom function stand-ins -----------------------------------------



-- [functions] end -----------------------------------------------------------------------------
