namespace Ixletec.Core;

/// <summary>
/// So wird die Zusammenfassung erzeugt.
/// </summary>
public enum SummaryBackend
{
    /// <summary>Über einen API-Endpunkt.</summary>
    Endpoint,

    /// <summary>Meeting ohne Zusammenfassung.</summary>
    None,
}
