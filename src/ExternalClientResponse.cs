/*
 * Wraps an ExternalClientConnection.Response and exposes only its Data bytes to callers outside
 * the assembly.
 */
using System.Diagnostics.CodeAnalysis;
using QuabeNix.AllaLia;

namespace QuabeNix.ZALVOTOInventory
{
public sealed class ExternalClientResponse
{
private readonly ExternalClientConnection.Response Response;

internal ExternalClientResponse(ExternalClientConnection.Response response)
{
Response = response;
}

public byte[] Data => Response.Data;
}
}
