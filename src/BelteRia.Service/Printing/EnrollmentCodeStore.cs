using BelteRia.Printing.Enrollment;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BelteRia.Service.Printing;

/// <summary>
/// Issues and redeems print agent enrollment codes.
///
/// A code is spent once, on whichever agent presents it first. The typed form is what is
/// handed out; the normalized form is what is remembered and looked up.
///
/// Held in process memory rather than in the database: a code is worth minutes, expired codes
/// are swept whenever a new one is issued, and redemption checks the expiry itself.
/// </summary>
public sealed class EnrollmentCodeStore
{
	public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(15);

	private readonly TimeProvider time;
	private readonly TimeSpan lifetime;
	private readonly ILogger<EnrollmentCodeStore> logger;

	public EnrollmentCodeStore(TimeProvider time, ILogger<EnrollmentCodeStore> logger) : this(time, DefaultLifetime, logger)
	{
	}

	private sealed record Pending(string IssuedBySid, DateTimeOffset ExpiresAt);

	private readonly ConcurrentDictionary<string, Pending> pending = new(StringComparer.Ordinal);

	public EnrollmentCodeStore(TimeProvider time, TimeSpan lifetime, ILogger<EnrollmentCodeStore> logger)
	{
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(lifetime, TimeSpan.Zero);

		this.time = time;
		this.lifetime = lifetime;
		this.logger = logger;
	}

	public int Count => pending.Count;

	/// <summary>
	/// Mints a code after sweeping expired ones. A code that collides with one still pending is
	/// treated as a defect and throws.
	/// </summary>
	public string Issue(string issuedBySid)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(issuedBySid);

		// Expired codes are removed only here, so without new issues they stay in memory until
		// redeemed or replaced.
		this.Sweep();

		var typed = EnrollmentCode.Generate();
		if (!EnrollmentCode.TryNormalize(typed, out var normalized))
		{
			// The generator and the normalizer share an alphabet; failing here would mean the
			// two had drifted apart, which is a defect worth surfacing rather than papering over.
			throw new InvalidOperationException("A generated enrollment code did not read back as valid.");
		}

		var expiresAt = this.time.GetUtcNow() + this.lifetime;

		// Keys are the normalized form, so two typed spellings of one code share a single slot.
		if (!pending.TryAdd(normalized, new Pending(issuedBySid, expiresAt)))
		{
			throw new InvalidOperationException("A generated enrollment code collided with a pending one.");
		}

		logger.LogInformation(
			"A print agent enrollment code was issued by {Sid}, valid for {Minutes} minutes.",
			issuedBySid,
			this.lifetime.TotalMinutes);

		return typed;
	}

	/// <summary>
	/// Redeems a presented code. A found entry is removed before its expiry is checked, so the
	/// code is single-use whatever the outcome.
	/// </summary>
	public EnrollmentRejection TryRedeem(string? typed, out string issuedBySid)
	{
		issuedBySid = string.Empty;

		if (!EnrollmentCode.TryNormalize(typed, out var normalized))
		{
			this.logger.LogWarning("A print agent enrollment attempt sent something that is not a code.");
			return EnrollmentRejection.Malformed;
		}

		// Removal comes first, so concurrent redeemers of one code get exactly one winner, and an
		// expired code is consumed too.
		if (!pending.TryRemove(normalized, out var found))
		{
			this.logger.LogWarning(
				"A print agent enrollment attempt used a code that is unknown, already used, or expired.");
			return EnrollmentRejection.Unknown;
		}

		// Expiry is inclusive: a code redeemed at exactly its ExpiresAt is rejected.
		if (found.ExpiresAt <= this.time.GetUtcNow())
		{
			this.logger.LogWarning(
				"A print agent enrollment attempt used a code issued by {Sid} that had expired.",
				found.IssuedBySid);
			// Expired reports the same rejection as unknown, so a caller cannot tell a spent code
			// from a lapsed one.
			return EnrollmentRejection.Unknown;
		}

		issuedBySid = found.IssuedBySid;
		return EnrollmentRejection.None;
	}

	private void Sweep()
	{
		var now = this.time.GetUtcNow();

		foreach (var (code, entry) in pending)
		{
			if (entry.ExpiresAt <= now)
			{
				pending.TryRemove(code, out _);
			}
		}
	}
}
