/*
 * One test procedure, which ExecuteTests runs as [class].[name] using its class's name.
 */
namespace SelsaRen.UnitTest.Objects
{
    public class TestObject
    {
        public TestClassObject TestClass { get; private set; }

        public string Name { get; private set; }

        public TestObject(TestClassObject testClass, string name)
        {
            this.TestClass = testClass;
            this.Name = name;
        }
    }
}
