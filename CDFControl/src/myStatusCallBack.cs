namespace CDFControl
{
    /// <summary>
    /// Receives a status text while workers run.
    /// </summary>
    public delegate void myStatusCallBack(object statusMsg);
}
