namespace Princess.Game.Server.Veltanor
{
    /// <summary>
    /// Status of a server response, compared with the response's uint Status; OK is the same 0
    /// as ServerStatusCode.SUCCESS.
    /// </summary>
    public enum StatusCode : uint
    {
        OK = ServerStatusCode.SUCCESS,
    }
}
