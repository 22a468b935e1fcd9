/*
 * Immutable result of a documentation search: query, filters, count, detail level and hits.
 */
using System.Collections.Generic;

namespace syrarix.Data;

public sealed record DocumentationSearchResult(
	string Query,
	string TypeFilter,
	string ModuleFilter,
	int Count,
	string DetailLevel,
	IReadOnlyList<DocumentationSearchHit> Results);
