namespace PWSPlugin2Net
{
    public class Timer
    {
        public enum Mode : int
        {
            Oneshot,
            Interval
        }

        public delegate void Proc();

        private uint handle;

        private Proc timerProc;

        public Timer(uint timerHandle, Proc proc)
        {
            handle = timerHandle;
            timerProc = proc;
        }

        /// <summary>
        /// Throws if the timer was built with a null proc.
        /// </summary>
        public void Call()
        {
            timerProc.Invoke();
        }

        /// <summary>
        /// Nothing creates a host timer here, so destroying one only drops its proc.
        /// </summary>
        public void Destroy()
        {
            timerProc = null;
        }
    }
}
