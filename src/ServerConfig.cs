/*
 * Server process settings; CreateDefault listens on port 7777 and hosts one session at a tick rate
 * of 60.
 */
using System;

[Serializable]
public struct ServerConfig
{
    public ushort port;
    public byte maxSessions;
    public byte tickRate;

    public static ServerConfig CreateDefault()
    {
        return new ServerConfig
        {
            port = 7777,
            maxSessions = 1,
            tickRate = 60
        };
    }
}
