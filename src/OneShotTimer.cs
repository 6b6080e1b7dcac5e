/*
 * Timer3 that stops and resets itself after its first tick.
 */
namespace Xbox360Game1
{
    public class OneShotTimer : Timer3
    {
        public OneShotTimer()
            : base()
        {
        }

        protected override void OnElapsedEvent(object sender)
        {
            base.OnElapsedEvent(sender);
            Stop();
        }
    }
}
