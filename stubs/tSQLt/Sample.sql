-- Sample databases for the SQL Server stand-in (stubs/SqlServer): Sample holds tSQLt and two test
-- classes whose tests pass, fail and error; Empty has no tSQLt; Results takes exported results.
CREATE DATABASE Sample
GO
CREATE DATABASE Empty
GO
CREATE DATABASE Results
GO
USE Sample
GO
CREATE SCHEMA tSQLt
GO
EXEC tSQLt.NewTestClass 'MathTests'
GO
CREATE PROCEDURE [MathTests].[test adds two numbers] AS BEGIN EXEC tSQLt.AssertEquals 4, 4 END
GO
CREATE PROCEDURE [MathTests].[test subtracts two numbers] AS BEGIN EXEC tSQLt.Fail 'Expected 1 but was 2' END
GO
CREATE PROCEDURE [MathTests].[test divides by zero] AS BEGIN RAISERROR('Divide by zero error encountered', 16, 1) END
GO
EXEC tSQLt.NewTestClass 'StringTests'
GO
CREATE PROCEDURE [StringTests].[test concatenates] AS BEGIN EXEC tSQLt.AssertEquals 'ab', 'ab' END
GO
CREATE PROCEDURE [StringTests].[test trims] AS BEGIN EXEC tSQLt.AssertEquals 'a', 'a' END
GO
