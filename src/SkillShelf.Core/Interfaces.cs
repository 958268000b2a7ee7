/*
 * Declares the contracts the core depends on: fetching a source to a local path and revision,
 * listing and changing an agent's plugins and marketplaces, browsing or searching a skills
 * catalog, and requesting merge proposals.
 */
namespace SkillShelf.Core;
public interface ISourceProvider { Task<(string Path,string Revision)> Fetch(Source source,CancellationToken token); }
public interface IAgentAdapter { Task<List<PluginItem>> Inventory(CancellationToken token=default); Task SetEnabled(PluginItem item,bool enabled,CancellationToken token=default); Task Update(PluginItem item,CancellationToken token=default); Task Install(string qualifiedId,CancellationToken token=default); Task AddMarketplace(string source,CancellationToken token=default); }
public interface ISkillsCatalog { Task<CatalogPage> BrowseAsync(string view,int page,CancellationToken token); Task<CatalogPage> SearchAsync(string query,CancellationToken token); }
public interface IMergeProposalProvider
{
    Task<Proposal> Suggest(MergeInput input, CancellationToken token);
}
