namespace ZalmeRia.Utilities
{
    /// <summary>
    /// Members are declared in rising severity, so their implicit values run from DEBUG = 0 to
    /// FATAL = 4. Ordering comparisons such as level &gt;= WARNING rely on this, and inserting or
    /// reordering members would shift the numbers.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// It is just a debugging statement.
        /// </summary>
        DEBUG,
        /// <summary>
        /// supply a general information
        /// </summary>
        INFO,
        /// <summary>
        /// It indicates a WARNING, but does not need to stop the execution. It indicates that code could get in trouble.
        /// </summary>
        WARNING,
        /// <summary>
        /// It indicates that there is REALLY A PROBLEM and something got wrong. The code could not recover from that type of error. It MIGHT need to stop the program. But now it is not absolutely necessary.
        /// </summary>
        ERROR,
        /// <summary>
        /// It is the highest possible category of error and indicates the program cannot go any further.
        /// </summary>
        FATAL
    }
}
