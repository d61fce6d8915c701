namespace Tests.Helpers
{
    /// <summary>
    /// The table endpoint the tests use: Azurite on this machine, started by .ci/run (README),
    /// with its account and key from the environment.
    /// </summary>
    public static class Azurite
    {
        private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException(name + " is not set: start Azurite as the README says");

        public static string Endpoint => Setting("RENLAREL_TABLE_ENDPOINT");
        public static string Account => Setting("RENLAREL_TABLE_ACCOUNT");
        public static string Key => Setting("RENLAREL_TABLE_KEY");
    }
}
