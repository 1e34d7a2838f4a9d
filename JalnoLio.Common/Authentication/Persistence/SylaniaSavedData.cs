/*
 * Immutable record bundling a user id, auth and refresh tokens, expiry time and a security block.
 */
using System;

namespace JalnoLio.Common.Authentication.Persistence;

public record SylaniaSavedData(string userId, string authToken, string refreshToken, DateTime expiresAt,
    SylaniaSecurityBlock securityBlock);
