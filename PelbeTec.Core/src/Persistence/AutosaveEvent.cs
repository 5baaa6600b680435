/*
 * Describes one autosave attempt's outcome: success, reason, timestamp and error text.
 */
using System;

namespace PelbeTec.Core.Persistence;

/// <summary>
/// Record equality compares all four values, not the instance.
/// </summary>
public record AutosaveEvent(bool Success, AutosaveReason Reason, DateTime At, string Error);
