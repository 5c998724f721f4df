/*
 * Declares three enums named for the NTP mode, stratum and leap indicator values.
 */
namespace IxteTix
{
	using System.Net.Sockets;
	
	public enum _Mode { SymmetricActive, SymmetricPassive, Client, Server, Broadcast, Unknown };
	public enum _Stratum { Unspecified, PrimaryReference, SecondaryReference, Reserved };
	public enum _LeapIndicator { NoWarning, LastMinute61, LastMinute59, Alarm };
}
