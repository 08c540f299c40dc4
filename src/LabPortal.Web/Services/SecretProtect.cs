/*
 * Defines the JSON payload of the stored portal settings and the helper that encrypts its secrets.
 * Every StoredSettings field is nullable, so an absent value means "not set" and the file value
 * stays in force. Secrets are kept only as protected Base64 text, except GraphSecretPlain, which
 * carries a just-entered secret and is excluded from JSON. SecretProtect wraps Windows DPAPI with
 * machine scope and fixed entropy, so a blob decrypts only on the machine that produced it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LabPortal.Web.Services;

public sealed class StoredSettings
{
    public string? NetBios { get; set; }
    public string? Domain { get; set; }
    public string? AdminGroup { get; set; }
    public string? UserGroup { get; set; }
    public string? AdUser { get; set; }
    /// <summary>
    /// Holds Base64 DPAPI ciphertext produced by SecretProtect.Protect, never plaintext.
    /// </summary>
    public string? AdPasswordProtected { get; set; }
    public string[]? AdminEmails { get; set; }
    public bool? SmtpEnabled { get; set; }
    public string? SmtpHost { get; set; }
    public int? SmtpPort { get; set; }
    public string? SmtpFrom { get; set; }
    public string? SmtpUser { get; set; }
    public string? SmtpPasswordProtected { get; set; }
    public bool? SmtpUseSsl { get; set; }
    public int? SmtpTimeoutSeconds { get; set; }
    public bool? MailExpiryEnabled { get; set; }
    public bool? MailDiskAlertEnabled { get; set; }
    public bool? MailNotifyOwners { get; set; }
    public bool? MailNotifyAdmins { get; set; }
    public int? ExpiryNoticeDays { get; set; }
    public double? DiskAlertFreeGb { get; set; }
    public int? DiskAlertRepeatHours { get; set; }
    public int? DefaultDurationMonths { get; set; }
    public int? DefaultExtendDays { get; set; }
    public int? DecomAfterExpiryDays { get; set; }
    public int? DecomPurgeDays { get; set; }
    public int? MissingDiskGraceDays { get; set; }
    public int? HostStaleMinutes { get; set; }
    public double? MinVmDiskFreeGb { get; set; }
    public int? TrashRetentionDays { get; set; }
    public int? JobTimeoutMinutes { get; set; }
    public int? MassMissingHoldMinutes { get; set; }
    public string? DisplayTimeZone { get; set; }
    public string? PortalUrl { get; set; }
    public string? MailTransport { get; set; }
    public string? GraphTenantId { get; set; }
    public string? GraphClientId { get; set; }
    public string? GraphSender { get; set; }
    public string? GraphAuth { get; set; }
    public string? GraphSecretProtected { get; set; }
    public string? GraphSecretExpires { get; set; }
    public string? GraphCertThumbprint { get; set; }
    public bool? GraphSaveToSentItems { get; set; }
    /// <summary>
    /// Filled from a just-entered secret. SaveAsync protects it into GraphSecretProtected when it
    /// is not blank.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? GraphSecretPlain { get; set; }
    public bool? AutoDecomEnabled { get; set; }
    public bool? AutoTrashMissingEnabled { get; set; }
    public bool? AutoPurgeTrashEnabled { get; set; }
    public bool? AutoFillDurationEnabled { get; set; }
    public bool? AutoFillOwnerEnabled { get; set; }
    public bool? MailTrashEnabled { get; set; }
    public bool? MailMassMissingEnabled { get; set; }
    public bool? ShutdownOnDecom { get; set; }
    public bool? RequireOwnerNoticeBeforeDecom { get; set; }
    public bool? MailShutdownEnabled { get; set; }
    public bool? MailPurgeWarningEnabled { get; set; }
    public int? PurgeWarningDays { get; set; }
    public bool? MailRestoreEnabled { get; set; }
    public bool? MailHostDownEnabled { get; set; }
    public int? HostDownMinutes { get; set; }
    public bool? MailNotesDigestEnabled { get; set; }
}

public static class SecretProtect
{
    /// <summary>
    /// Extra DPAPI entropy that Protect and Unprotect both use. Changing it would make existing
    /// blobs undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LabPortal.Settings.v1");

    /// <summary>
    /// Encrypts the UTF-8 bytes under LocalMachine scope, so any account on this machine can
    /// decrypt them. Returns Base64 so the result fits in the JSON payload.
    /// </summary>
    public static string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedData);
    }

    /// <summary>
    /// Returns null for blank input or for any failure, such as bad Base64 or a DPAPI rejection.
    /// Overlay then treats the secret as absent.
    /// </summary>
    public static string? Unprotect(string blob)
    {
        if (string.IsNullOrWhiteSpace(blob)) return null;
        try
        {
            var data = Convert.FromBase64String(blob);
            var plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; } // tampered / wrong machine
    }
}
