/*
 * Pairs a tool name and description with JSON parameters and an action-proposing flag.
 */
using System.Text.Json.Nodes;

namespace IXDABEX.DriverAI.NeuralEngine;

public sealed record ToolDefinition(
    string Name,
    string Description,
    JsonObject Parameters,
    bool ProposesAction);
