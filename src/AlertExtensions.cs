/*
 * Converts an exception into a TLS 1.3 alert description. A null exception throws, and a non-TLS
 * exception maps to InternalError.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Security;
using Rebex.Net.Tls13.AlertProtocol;

internal static class AlertExtensions
{
    public static AlertDescription ToAlertDescription(this Exception exception)
    {
        if (exception is null)
            throw new ArgumentNullException(nameof(exception));


        if (exception is not Rebex.Net.Tls13.Tls13Exception tlsex)
            return Rebex.Net.Tls13.AlertProtocol.AlertDescription.InternalError;

        Optional<Alert> alert = tlsex.Tls13Alert;
        // The first lambda takes the alert's Description, and the second supplies InternalError as
        // the fallback.
        return alert.jsu<Rebex.Net.Tls13.AlertProtocol.AlertDescription>(p => p.Description, () => Rebex.Net.Tls13.AlertProtocol.AlertDescription.InternalError);
    }

}
