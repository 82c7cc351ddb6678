/*
 * Stand-in for the NsqSharp client library: consumer settings.
 */
namespace NsqSharp;

public class Config
{
    public int MaxInFlight { get; set; } = 1;
}
