/*
 * Covers keyword routing of messages to agents, and the match between each agent's tool list and
 * the tool catalog. It also covers the local rules engine's replies and the health advisor that
 * turns a scan into ranked advice. LocalRulesEngine reads devices from TestDataSource, so adding a
 * device with a problem code changes the reply from the no-errors text to a confirmed diagnosis
 * with catalog repairs. The Item helper builds scan rows where each optional argument adds one
 * condition the advisor looks for.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Tests.NeuralEngine;

public sealed class AgentsAndAdviceTests
{
    /// <summary>
    /// A greeting with none of the topic words falls through to NeuralPilot.
    /// </summary>
    [Theory]
    [InlineData("Mi Wi-Fi se desconecta", AgentKind.NeuralDoctor)]
    [InlineData("¿Qué drivers debo actualizar?", AgentKind.NeuralUpdate)]
    [InlineData("Quiero volver a la versión anterior del controlador", AgentKind.NeuralRecovery)]
    [InlineData("Arregla la impresora", AgentKind.NeuralRepair)]
    [InlineData("¿Este driver es compatible con mi equipo?", AgentKind.NeuralGuardian)]
    [InlineData("¿Cuántos FPS saco en juegos?", AgentKind.NeuralGaming)]
    [InlineData("¿Qué hardware tengo?", AgentKind.NeuralScout)]
    [InlineData("Hola", AgentKind.NeuralPilot)]
    public void Messages_are_routed_to_the_agent_for_their_words(string message, AgentKind expected)
        => Assert.Equal(expected, AgentRegistry.Route(message));

    [Fact]
    public void Each_agent_gets_only_catalog_tools_and_approval_only_with_a_proposal()
    {
        // The sequences are compared element by element, so the registry must list every AgentKind
        // once, in the enum's order.
        Assert.Equal(Enum.GetValues<AgentKind>(), AgentRegistry.All.Select(a => a.Kind));
        foreach (var agent in AgentRegistry.All)
        {
            Assert.Same(agent, AgentRegistry.Get(agent.Kind));
            Assert.All(agent.AllowedTools, t => Assert.NotNull(ToolCatalog.Find(t)));
            // An agent may request user approval exactly when it can propose a repair or backup
            // plan.
            var proposes = agent.AllowedTools.Any(t => t is "propose_repair_plan" or "create_backup_plan");
            Assert.Equal(proposes, agent.AllowedTools.Contains("request_user_approval"));
        }
    }

    [Theory]
    [InlineData("¿Qué drivers actualizo?", AgentKind.NeuralUpdate, "Todavía no hay un análisis", "")]
    [InlineData("El equipo va lento", AgentKind.NeuralGaming, "Gaming AI", "power-balanced-plan")]
    [InlineData("¿Es compatible?", AgentKind.NeuralGuardian, "Compatibility Guard", "")]
    [InlineData("Me falla un programa", AgentKind.NeuralDoctor, "No encuentro dispositivos con códigos de error", "")]
    [InlineData("Hola", AgentKind.NeuralPilot, "motor local", "")]
    public async Task Local_rules_answer_by_keyword(string message, AgentKind agent, string fragment, string repairs)
    {
        // No devices are added here, so the diagnosis reply reports no error codes; only the
        // slow-PC message suggests a repair, the balanced power plan.
        var reply = await new LocalRulesEngine(new TestDataSource()).AnswerAsync(message, default);

        Assert.Equal(agent, reply.Agent);
        Assert.Contains(fragment, reply.Text);
        // RemoveEmptyEntries turns an empty repairs column into an empty array.
        Assert.Equal(repairs.Split(',', StringSplitOptions.RemoveEmptyEntries), reply.SuggestedRepairIds);
    }

    [Fact]
    public async Task Local_rules_diagnose_devices_with_errors_and_name_the_catalog_repairs()
    {
        var data = new TestDataSource();
        // The expected text identifies problem code 22 as a disabled device, so the doctor
        // suggests the enable-device repair.
        data.Devices.Add(new DeviceInfo { InstanceId = "PCI\\VEN_10EC&DEV_8168\\1", Name = "Ethernet Realtek", ProblemCode = 22 });

        var reply = await new LocalRulesEngine(data).AnswerAsync("Mi dispositivo da error", default);

        Assert.Equal(AgentKind.NeuralDoctor, reply.Agent);
        Assert.Equal(["pnp-enable-device"], reply.SuggestedRepairIds);
        Assert.StartsWith("[PROBLEMA CONFIRMADO] Ethernet Realtek: Código 22: El dispositivo está deshabilitado.", reply.Text);
        Assert.Contains("Reparaciones disponibles: Habilitar el dispositivo", reply.Text);
    }

    /// <summary>
    /// Every item gets a signed installed driver unless driver is false or signed says otherwise.
    /// Passing a candidate adds a Recommended compatibility result whose IsNewerThanInstalled
    /// follows newer.
    /// </summary>
    private static DriverScanItem Item(string name, int problem = 0, bool? signed = true, DriverCandidate? candidate = null,
        bool newer = false, bool excluded = false, bool driver = true) => new()
    {
        Device = new DeviceInfo
        {
            InstanceId = "PCI\\" + name.Replace(' ', '_'), Name = name, ProblemCode = problem, HardwareIds = ["PCI\\VEN_1"],
            Driver = driver ? new InstalledDriver { InfName = "oem1.inf", Version = "1.0.0.0", Provider = "OEM", IsSigned = signed } : null,
        },
        BestCandidate = candidate,
        Compatibility = candidate is null ? null : new CompatibilityResult
        {
            CandidateId = candidate.Id, DeviceInstanceId = "PCI\\" + name, Classification = CompatibilityClass.Recommended, IsNewerThanInstalled = newer,
        },
        Excluded = excluded,
    };

    [Fact]
    public void Health_advice_from_a_scan_ranks_missing_failing_outdated_and_unsigned_drivers()
    {
        var wu = new DriverCandidate { Id = "wu:1", Version = "10.1.2.3", Source = "Windows Update" };
        var scan = new ScanResult
        {
            ScanId = Guid.NewGuid(),
            Items =
            [
                Item("SM Bus", problem: 28, candidate: wu, driver: false),
                Item("Cámara", problem: 10),
                Item("Audio HD", candidate: wu with { Id = "wu:2" }, newer: true),
                Item("Lector", signed: false),
                Item("Excluido", problem: 43, excluded: true),
            ],
        };

        // The missing SM Bus driver is Critical and the failing camera is a Warning. The newer
        // Audio candidate and the unsigned reader each become a count warning. The excluded item
        // yields nothing despite code 43.
        var advice = PcHealthAdvisor.Analyze(scan);

        Assert.Equal([AdviceLevel.Critical, AdviceLevel.Warning, AdviceLevel.Warning, AdviceLevel.Warning], advice.Select(a => a.Level));
        Assert.Equal("Te falta el driver de «SM Bus»", advice[0].Title);
        Assert.Contains("Windows Update (versión 10.1.2.3)", advice[0].Detail);
        Assert.Contains("Código 10: El dispositivo no puede iniciarse.", advice[1].Detail);
        Assert.Equal("1 drivers con actualización disponible", advice[2].Title);
        Assert.Equal("1 drivers sin firma digital", advice[3].Title);
        Assert.DoesNotContain(advice, a => a.DeviceInstanceId == "PCI\\Excluido");
        // Critical entries count as important problems and Warnings as notices: 1 and 3 here.
        Assert.Equal("Tu PC necesita atención: 1 problema(s) importante(s) y 3 aviso(s).", PcHealthAdvisor.Summary(advice));
        // The first advice appears on the third line of the formatted text, marked ⛔ because it is
        // Critical; two lines come before it.
        Assert.StartsWith("⛔ Te falta el driver de «SM Bus»", PcHealthAdvisor.Format(advice).Split('\n')[2]);
    }

    [Fact]
    public void Health_advice_without_a_scan_or_with_everything_fine()
    {
        // Without a scan the only advice is Info, and Summary then just repeats its title.
        var none = Assert.Single(PcHealthAdvisor.Analyze(null));
        Assert.Equal(AdviceLevel.Info, none.Level);
        Assert.Equal(none.Title, PcHealthAdvisor.Summary([none]));

        // One item with no problem gives a single Ok entry and the up-to-date summary.
        var fine = Assert.Single(PcHealthAdvisor.Analyze(new ScanResult { ScanId = Guid.NewGuid(), Items = [Item("Teclado")] }));
        Assert.Equal(AdviceLevel.Ok, fine.Level);
        Assert.Equal("Tu PC está al día.", PcHealthAdvisor.Summary([fine]));
    }
}
