-- Stand-in for tSQLt's install script tSQLt.class.sql: only what the SQL Server stand-in
-- (stubs/SqlServer) understands, which keeps tSQLt's API built in once the tSQLt schema exists.
-- For a real SQL Server put the real tSQLt.class.sql here.
CREATE SCHEMA tSQLt
GO
