/*
 * Generic record pairs a collected item array with its timestamp, status and optional note, beside
 * records for services and processes.
 */
using System;

namespace QuadeNor.Rmm.Contracts;

public record CollectedSection<T>(
    DateTime CollectedUtc,
    string Status,
    T[] Items,
    string? Note = null);

public record ServiceInfo(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    int ProcessId);

public record ProcessInfo(
    int Id,
    string Name,
    long MemoryBytes,
    int SessionId);
