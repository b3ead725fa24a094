/*
 * Holds one queued event; record equality compares Corpo by array reference, not by contents.
 */
using System;

namespace Orquestrador.Base;

public sealed record Evento(
    string Id,
    byte[] Corpo,
    DateTimeOffset CriadoEm,
    string Portal
);
