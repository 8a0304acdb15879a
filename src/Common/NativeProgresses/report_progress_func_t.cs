/*
 * Declares a native-style callback type that receives a pointer to a progress_monitor_t.
 */
namespace Hi.Common.NativeProgresses
{
    public unsafe delegate void report_progress_func_t(progress_monitor_t* progress_monitor_ptr);
}
