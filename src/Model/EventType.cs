namespace WF6000MultiDownLoader.Model
{
    /// <summary>
    /// Type of the view model's PortStatus, which nothing reads or writes.
    /// </summary>
    public enum EventType
    {
    }
}
