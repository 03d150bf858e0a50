/*
 * A value-equality key made of two longs, Owner and Transport.
 */
namespace QuavaNor.DraroDex.Application;

public readonly record struct DeviceSessionKey(long Owner, long Transport);
