namespace ZalnoTia.CardReport
{
    /// <summary>What a run tells the window, from its own threads.</summary>
    internal sealed class RunEvent
    {
        public enum Kinds { Step, Waiting, Detail, Finished, Failed, TimedOut }

        public Kinds Kind;
        /// <summary>The step, detail or outcome; for Waiting and TimedOut, the step the run waits on.</summary>
        public string Text;
        /// <summary>The report's file, where one was written.</summary>
        public string Path;
    }
}
