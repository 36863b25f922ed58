/*
 * Lists the selectable search providers, each described with the credentials it needs.
 */
using System.ComponentModel;

namespace Jalvivex.Workflows.Tasks;

public enum SearchProvider
{
    [Description("DuckDuckGo (no API key required)")]
    DuckDuckGo,

    [Description("Google Custom Search API (API key + CX required)")]
    Google
}
