using System.Text.Json;
using Optimizador.Core.Serialization;
using Optimizador.Core.Services;

namespace Optimizador.Core.Rules;

public static class RuleLoader
{
    /// <summary>Lee las reglas de limpieza de Rules\rules.json, junto al programa.</summary>
    public static CleanRuleSet Load()
        => JsonSerializer.Deserialize<CleanRuleSet>(File.ReadAllText(AppPaths.RulesFile), JsonDefaults.Compact)
           ?? new CleanRuleSet();
}
