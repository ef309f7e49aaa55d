/*
 * Immutable record types hold account data: profile, usage history, payments, download quota and
 * queued downloads, plus an exception for required email verification.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace YoutubeDownloader;

internal sealed record AccountProfile(long Id, string Email, string Nickname, string PremiumUntil);

/// <summary>
/// The primary constructor hands the message to the Exception base, so Message returns it.
/// </summary>
internal sealed class EmailVerificationRequiredException(string message) : Exception(message);

internal sealed record AccountUsage(string VideoId, string Mode, string StartedAt, string Status);

internal sealed record AccountPayment(long AmountMinor, string Currency, string Reference, string RecordedAt, string PremiumUntil);

/// <summary>
/// Limit and Remaining are nullable, so a quota can carry neither value.
/// </summary>
internal sealed record AccountQuota(bool Premium, int Used, int? Limit, int? Remaining, DateTimeOffset ResetAt);

/// <summary>
/// Unlike AccountQueueItem, this has no Id or CreatedAt.
/// </summary>
internal sealed record AccountQueueInput(string VideoId, string Title, string Format, string Ext);

internal sealed record AccountQueueItem(long Id, string VideoId, string Title, string Format, string Ext, string CreatedAt);
