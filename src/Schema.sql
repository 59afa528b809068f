-- The tables, views and preset rows that the library reads, for the SQLite stand-in of the
-- platform database. Run once on a new database file.

-- [db] tables read by the project's own SQL ---------------------------------------------------



-- [db] end ------------------------------------------------------------------------------------



-- [forms] tables behind the forms the view and query services load ----------------------------



-- [forms] end ---------------------------------------------------------------------------------



-- [host] tables of the host service stand-ins --------------------------------------------------



-- [host] end ----------------------------------------------------------------------------------



-- [functions] tables of the custom function stand-ins -----------------------------------------



-- [functions] end -----------------------------------------------------------------------------
