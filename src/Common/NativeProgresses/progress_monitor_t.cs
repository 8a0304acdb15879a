namespace Hi.Common.NativeProgresses
{
    /// <summary>
    /// Native progress monitor; managed code only passes its pointer on.
    /// </summary>
    public struct progress_monitor_t
    {
    }
}
