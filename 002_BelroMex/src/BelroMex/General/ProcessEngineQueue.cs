namespace BelroMex.General
{
    /// <summary>
    /// Queue of work items handed to a processing engine (SBServer only declares a field of it).
    /// </summary>
    public class ProcessEngineQueue<T>
    {
    }
}
