using System.Text.Json.Serialization;

namespace PelbeTec.Core.Services;

/// <summary>
/// Thông tin tài khoản + gói trả về khi đăng nhập thiết bị / kiểm tra token.
/// </summary>
public sealed record DesktopAccountInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("planId")] int PlanId,
    [property: JsonPropertyName("planName")] string PlanName,
    [property: JsonPropertyName("planValidTo")] string PlanValidTo);

/// <summary>
/// Phiên đăng nhập thiết bị vừa khởi tạo — hiển thị mã để người dùng nhập.
/// </summary>
public sealed record DeviceAuthStart(
    string DeviceCode,
    string UserCode,
    int ExpiresIn,
    int Interval);

/// <summary>
/// Kết quả 1 lần poll trạng thái đăng nhập thiết bị.
/// </summary>
public sealed record DevicePollResult(
    DevicePollStatus Status,
    int Interval,
    string? Token = null,
    DesktopAccountInfo? Account = null);

/// <summary>
/// Kết quả kiểm tra token đã lưu.
/// </summary>
public sealed record TokenCheckResult(
    TokenCheckStatus Status,
    DesktopAccountInfo? Account = null);
