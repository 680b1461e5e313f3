namespace Security.Tests
{
    /// <summary>
    /// Bounded waits for what the transports, the card and the service do on their own threads.
    /// </summary>
    internal static class Wait
    {
        public static Task<bool> Until(Func<bool> condition, int seconds = 15)
        {
            return Until(() => Task.FromResult(condition()), seconds);
        }

        public static async Task<bool> Until(Func<Task<bool>> condition, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                await Task.Delay(50);
            }
            return true;
        }
    }
}
