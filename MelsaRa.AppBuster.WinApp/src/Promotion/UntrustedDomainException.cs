using System;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Thrown when the resolved upgrade URI host is not an allowed *.melsara.com domain.
/// </summary>
public sealed class UntrustedDomainException(string host) : Exception(
    $"The resolved URI domain '{host}' is not an allowed melsara.com domain.");
