/// <summary>
/// Priority of a dataflow action.
/// </summary>
internal enum SchedulerPriority
{
    Normal = 0,
}
