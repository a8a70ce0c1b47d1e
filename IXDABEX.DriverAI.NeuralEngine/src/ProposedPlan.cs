namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>A proposed repair plan.</summary>
public sealed record ProposedPlan(string PlanId, string Kind, IReadOnlyList<string> ProcedureIds,
    string InstanceId, string Rationale);
