/*
 * Finds an egg grader's main production terminal with its Series loaded, and throws when none
 * exists; when several match, the first returned is used.
 */
using Shared.Common.Entities;
using Shared.Common.Interfaces;

namespace Shared.Common.Services;

public class TerminalHelperService(ITerminalService terminalService)
{
    private readonly ITerminalService _terminalService = terminalService;

    /// <summary>
    /// The egg grader's main production terminal, with its series.
    /// </summary>
    public async Task<Terminal> GetMainProductionTerminalAsync(Guid eggGraderId)
    {
        List<Terminal> terminals = await _terminalService.GetAllAsync(x => x.EggGraderId == eggGraderId && x.IsMainProduction, includes: ["Series"]);
        return terminals.FirstOrDefault() ?? throw new Exception("Terminal principal de produção não encontrado");
    }
}
