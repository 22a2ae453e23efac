namespace rtc6conf
{
    public enum RemoteInterfaceStatus
    {
        Disabled,
        Standalone,
        Interim,
        Any,
        Unknown
    }
}
