/*
 * Defines the activity record shared by recordings and notes, along with its kind and mode enums.
 */
namespace PebbleTape.Core;

public enum ActivityKind { Recording, Note }

public enum TrackingMode { Active }

public sealed record Activity(string Id, string Application, string ProcessName, string Title, string Category, DateTimeOffset Start, DateTimeOffset End, ActivityKind Kind);
