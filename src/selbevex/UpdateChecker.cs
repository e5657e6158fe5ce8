namespace selbevex
{
    public class UpdateChecker
    {
        /// <summary>
        /// The version of the running program, from its assembly.
        /// </summary>
        public string ActuallyVersionInstalled => typeof(UpdateChecker).Assembly.GetName().Version.ToString();
    }
}
