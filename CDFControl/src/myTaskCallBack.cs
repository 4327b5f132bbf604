namespace CDFControl
{
    /// <summary>
    /// Runs one worker's task; the argument is its ConsumerThreadContext.
    /// </summary>
    public delegate void myTaskCallBack(object threadContext);
}
