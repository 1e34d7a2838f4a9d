/*
 * Immutable record holding a timestamp string, payload hash bytes, a signature and a username.
 */
using System.Collections.Generic;

namespace JalnoLio.Common.Authentication.Persistence;

public record SylaniaSecurityBlock(string timestamp, ICollection<byte> payloadHash, string signature, string username);
