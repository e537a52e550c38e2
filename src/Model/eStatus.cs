namespace WF6000MultiDownLoader.Model
{
    /// <summary>
    /// State of one port panel; eSTOP comes first so that a new panel starts stopped.
    /// </summary>
    public enum eStatus
    {
        eSTOP,
        eWAITING,
        eDOWN,
        eERROR
    }
}
