namespace Tests.Helpers
{
    /// <summary>The context of a UI thread that is blocked waiting: work posted back to it never runs.</summary>
    public sealed class WaitingThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
        }
    }
}
