/*
 * Groups the static IP settings as strings with the app server port and the mount's address and
 * port.
 */
namespace QuavaNor.DraroDex.Domain;

public sealed record NetworkConfiguration(
	string StaticIp,
	string StaticSubnet,
	string StaticGateway,
	string StaticDns,
	int AppServerPort,
	string MountIp,
	int MountPort);
