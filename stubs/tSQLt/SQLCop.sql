-- Stand-in for the SQLCop install script: only what the SQL Server stand-in (stubs/SqlServer)
-- understands. For a real SQL Server put the real SQLCop.sql here.
EXEC tSQLt.NewTestClass 'SQLCop'
GO
CREATE PROCEDURE [SQLCop].[test Procedures named SP_] AS BEGIN SELECT 1 END
GO
CREATE PROCEDURE [SQLCop].[test Tables without a primary key] AS BEGIN SELECT 1 END
GO
