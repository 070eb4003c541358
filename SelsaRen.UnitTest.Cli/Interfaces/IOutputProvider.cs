namespace SelsaRen.UnitTest.Cli.Interfaces
{
    public interface IOutputProvider
    {
        /// <summary>
        /// Shown only with the /verbose switch.
        /// </summary>
        void Verbose(string message);

        void Debug(string message);

        void Error(string message);

        bool SaveToFile(string reportFileName, string data);
    }
}
