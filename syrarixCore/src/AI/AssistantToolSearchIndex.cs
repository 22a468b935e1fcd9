/*
 * Builds an in-memory Lucene index over assistant tool catalog entries and ranks tools for a
 * free-text query. Catalog entries are enriched by CreateEntry with keyword lists and a long
 * retrieval text, in which fixed synonym phrases, action hints, documentation labels and parameter
 * schema text are repeated so that term frequency acts as a field weight. The constructor
 * materializes the entries, builds a spelling vocabulary from the same derived texts, and writes
 * one Lucene document per entry in list order, so a Lucene document id is used directly as an
 * index into the entry list. Search trims the query, consults a bounded case-insensitive cache,
 * and otherwise builds a boolean query of exact-name, per-field, fuzzy and toggle clauses. Results
 * are then re-sorted by score, source and name.
 */
using System.Text;
using System.Text.Json;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Field = Lucene.Net.Documents.Field;

namespace syrarix.Core.AI
{
    /// <summary>
    /// Holds an immutable index: the entries, vocabulary, directory, reader and searcher are set
    /// once in the constructor, and only the search cache changes afterwards, always under its
    /// lock.
    /// </summary>
    internal sealed class AssistantToolSearchIndex
    {
        /// <summary>
        /// Upper bound on cached result lists; when it is reached, the whole cache is emptied
        /// rather than evicting single entries.
        /// </summary>
        private const int MaxCachedSearches = 128;
        private const LuceneVersion Version = LuceneVersion.LUCENE_48;
        private const string NameExactField = "name_exact";
        private const string NameField = "name";
        private const string DescriptionField = "description";
        private const string ParametersField = "parameters";
        private const string KeywordsField = "keywords";
        private const string RetrievalField = "retrieval";

        /// <summary>
        /// Materialized copy of the catalog, in the same order as the documents were added, so
        /// position i here is Lucene document i.
        /// </summary>
        private readonly IReadOnlyList<AssistantToolCatalogEntry> _entries;
        /// <summary>
        /// Every distinct token of length two or more drawn from all derived entry texts, sorted
        /// case-insensitively; ExpandFuzzyTerms scans it linearly for spelling candidates.
        /// </summary>
        private readonly IReadOnlyList<string> _vocabulary;
        /// <summary>
        /// Case-insensitive membership view of the vocabulary; a query term found here is taken as
        /// correctly spelled and gets no fuzzy expansion.
        /// </summary>
        private readonly HashSet<string> _vocabularyLookup;
        /// <summary>
        /// The index lives only in process memory and is rebuilt from the entries on each
        /// construction.
        /// </summary>
        private readonly RAMDirectory _directory;
        /// <summary>
        /// Opened once after the single commit, so it sees all documents and is never reopened.
        /// </summary>
        private readonly DirectoryReader _reader;
        private readonly IndexSearcher _searcher;
        /// <summary>
        /// Maps "limit + unit separator + trimmed query" to a finished result list; the comparer is
        /// case-insensitive, so "Wind" and "wind" share one entry.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<AssistantToolSearchHit>> _searchCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _searchCacheLock = new();

        /// <summary>
        /// Derives every index input from the entries, writes all documents in one commit, then
        /// opens the reader and searcher. Entries are expected to carry their keywords and
        /// retrieval text already, as produced by CreateEntry.
        /// </summary>
        public AssistantToolSearchIndex(IEnumerable<AssistantToolCatalogEntry> entries)
        {
            // Enumerated exactly once, so the vocabulary, the documents and later lookups by
            // document id all see the same sequence.
            _entries = entries.ToList();
            // Built before indexing and independent of Lucene: it uses this class's own Tokenize,
            // not the analyzer.
            _vocabulary = BuildVocabulary(_entries);
            _vocabularyLookup = new HashSet<string>(_vocabulary, StringComparer.OrdinalIgnoreCase);
            _directory = new RAMDirectory();

            // The analyzer is only used while writing. Queries are built as raw TermQuery objects
            // from Tokenize output, which is lowercased the same way the analyzer lowercases
            // indexed text, so the two still meet on equal terms.
            using (var analyzer = new StandardAnalyzer(Version))
            {
                // CREATE discards anything already in the directory, which is always a fresh
                // RAMDirectory here anyway.
                var indexConfig = new IndexWriterConfig(Version, analyzer)
                {
                    OpenMode = OpenMode.CREATE
                };

                using (var writer = new IndexWriter(_directory, indexConfig))
                {
                    // Documents are added in list order into an empty index; SearchUncached and
                    // CompareScoreDocs rely on document ids following this order.
                    for (var i = 0; i < _entries.Count; i++)
                    {
                        writer.AddDocument(CreateDocument(_entries[i]));
                    }
                    // Committed before the reader is opened; without the commit,
                    // DirectoryReader.Open would find no index to read.
                    writer.Commit();
                }

                _reader = DirectoryReader.Open(_directory);
                _searcher = new IndexSearcher(_reader);
            }
        }

        /// <summary>
        /// Returns at most limit hits, from the cache when the same trimmed query and clamped limit
        /// were seen before. The returned lists are read-only wrappers, so one cached list can be
        /// handed to many callers.
        /// </summary>
        public IReadOnlyList<AssistantToolSearchHit> Search(string query, int limit)
        {
            // Keeps limit within 1 to the entry count. For example, with 50 entries a limit of 0
            // becomes 1 and a limit of 100 becomes 50; with no entries the range is 1 to 1.
            limit = Math.Clamp(limit, 1, Math.Max(1, _entries.Count));
            // A null query becomes empty, and trimming makes " wind " and "wind" share one cache
            // key.
            query = query?.Trim() ?? string.Empty;
            // The limit is part of the key because a shorter list for the same query would be
            // wrong for a larger limit; the control character separates the number from the query
            // text.
            var cacheKey = $"{limit}\u001f{query}";
            // The lock is held only for dictionary access, never during the Lucene search.
            lock (_searchCacheLock)
            {
                if (_searchCache.TryGetValue(cacheKey, out var cached))
                {
                    return cached;
                }
            }

            // Runs outside the lock, so two threads asking the same new query may both search; the
            // second check below keeps only the first stored list.
            var results = SearchUncached(query, limit);
            lock (_searchCacheLock)
            {
                // Another thread may have stored this key while the search ran; returning its list
                // keeps every caller of one key on the same instance.
                if (_searchCache.TryGetValue(cacheKey, out var cached))
                {
                    return cached;
                }

                // Clearing everything at 128 keeps memory bounded without tracking usage order, at
                // the cost of recomputing recent queries.
                if (_searchCache.Count >= MaxCachedSearches)
                {
                    _searchCache.Clear();
                }

                _searchCache[cacheKey] = results;
            }

            return results;
        }

        /// <summary>
        /// Runs the actual ranking. An empty query lists entries alphabetically; otherwise Lucene
        /// scores documents and the top limit are mapped back to entries.
        /// </summary>
        private IReadOnlyList<AssistantToolSearchHit> SearchUncached(string query, int limit)
        {
            // With no text there is nothing to score, so entries are ordered by Source, then Name
            // ignoring case, and each gets a score of 0.
            if (string.IsNullOrWhiteSpace(query))
            {
                return Array.AsReadOnly(_entries
                    .OrderBy(entry => entry.Source)
                    .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(limit)
                    .Select(entry => new AssistantToolSearchHit(entry, 0))
                    .ToArray());
            }

            var luceneQuery = CreateSearchQuery(query);
            // Asks Lucene for up to four times the limit, capped at the entry count and at least
            // 1. For example, with limit 5 and 50 entries it fetches 20; with limit 5 and 12
            // entries it fetches 12. Only these fetched documents take part in the tie-break sort
            // below.
            var topDocs = _searcher.Search(luceneQuery, Math.Max(1, Math.Min(_entries.Count, Math.Max(limit * 4, limit))));
            var scoreDocs = topDocs.ScoreDocs;
            // Re-sorts by descending score with source and name as tie-breakers, so equal scores
            // come out in a stable alphabetical order.
            Array.Sort(scoreDocs, CompareScoreDocs);

            var returnedCount = Math.Min(limit, scoreDocs.Length);
            var hits = new AssistantToolSearchHit[returnedCount];
            for (var i = 0; i < returnedCount; i++)
            {
                var scoreDoc = scoreDocs[i];
                // Document ids index _entries directly, which holds because documents were added
                // one per entry in list order.
                hits[i] = new AssistantToolSearchHit(_entries[scoreDoc.Doc], scoreDoc.Score);
            }

            return Array.AsReadOnly(hits);
        }

        /// <summary>
        /// Builds a catalog entry with its derived search material. The search keyword text is
        /// computed first because the retrieval text embeds it; the keyword list is stored on the
        /// entry and later indexed as its own field.
        /// </summary>
        public static AssistantToolCatalogEntry CreateEntry(syrarix.Data.ToolDefinition tool, AssistantToolSource source, bool stateChanging)
        {
            var searchKeywordText = BuildSearchKeywordText(tool, source, stateChanging);
            var keywords = BuildKeywordList(tool);
            var retrievalText = BuildRetrievalText(tool, source, stateChanging, searchKeywordText, keywords);
            return new AssistantToolCatalogEntry(tool, source, stateChanging, retrievalText, keywords);
        }

        /// <summary>
        /// Maps one entry to a Lucene document: two untokenized exact-name keys and five analyzed
        /// text fields, each targeted by its own boost in CreateSearchQuery.
        /// </summary>
        private static Document CreateDocument(AssistantToolCatalogEntry entry)
        {
            var name = entry.Name ?? string.Empty;
            var description = entry.Tool.function.description ?? string.Empty;
            var parameters = BuildParameterText(entry.Tool.function.parameters);
            var keywords = string.Join(' ', entry.Keywords);

            // Both exact keys go into the same field so one TermQuery value matches either form.
            // For "Wind_Set-Domain" they are "windsetdomain" and "wind_set-domain". StringField is
            // not analyzed, so only a whole-value match counts.
            return new Document
            {
                new StringField(NameExactField, NormalizeExactName(name), Field.Store.YES),
                new StringField(NameExactField, name.ToLowerInvariant(), Field.Store.YES),
                new TextField(NameField, BuildNameText(name), Field.Store.YES),
                new TextField(DescriptionField, description, Field.Store.YES),
                new TextField(ParametersField, parameters, Field.Store.YES),
                new TextField(KeywordsField, keywords, Field.Store.YES),
                new TextField(RetrievalField, entry.RetrievalText, Field.Store.YES)
            };
        }

        /// <summary>
        /// Orders hits by descending score, then ascending Source, then Name ignoring case. Score
        /// uses right-versus-left so higher scores sort first.
        /// </summary>
        private int CompareScoreDocs(ScoreDoc left, ScoreDoc right)
        {
            var scoreResult = right.Score.CompareTo(left.Score);
            if (scoreResult != 0)
            {
                return scoreResult;
            }

            var leftEntry = _entries[left.Doc];
            var rightEntry = _entries[right.Doc];
            var sourceResult = leftEntry.Source.CompareTo(rightEntry.Source);
            return sourceResult != 0
                ? sourceResult
                : string.Compare(leftEntry.Name, rightEntry.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Combines SHOULD clauses, so any single clause can match and matching clauses add up.
        /// Exact-name hits (60 each) outweigh field matches (name 9, keywords 7, description 4,
        /// parameters 2, retrieval 1), and fuzzy terms count at 35% of those field boosts.
        /// </summary>
        private Query CreateSearchQuery(string query)
        {
            var builder = new BooleanQuery();
            // "Wind Set Domain", "wind_set_domain" and "WindSetDomain" all normalize to
            // "windsetdomain" and so hit the same stored key.
            var exactName = NormalizeExactName(query);
            if (!string.IsNullOrWhiteSpace(exactName))
            {
                AddShould(builder, new TermQuery(new Term(NameExactField, exactName)), 60f);
                // Also matches the raw lowercased name, for queries that keep separators, such as
                // "wind_set-domain".
                AddShould(builder, new TermQuery(new Term(NameExactField, query.Trim().ToLowerInvariant())), 60f);
            }

            // BuildQueryText adds a split form of the query, so camelCase input contributes its
            // parts. "setToggle" yields "settoggle" from the raw text plus "set" and "toggle" from
            // the split text; Distinct drops repeats.
            var queryTerms = Tokenize(BuildQueryText(query)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Both arguments are the same list, so a candidate already typed by the user is never
            // added again as a fuzzy term.
            var fuzzyTerms = ExpandFuzzyTerms(queryTerms, queryTerms);
            foreach (var term in queryTerms)
            {
                AddFieldedTermQueries(builder, term);
            }

            foreach (var term in fuzzyTerms)
            {
                // Fuzzy matches use 0.35 of the normal boosts, for example 3.15 on the name field
                // instead of 9, so a correctly spelled hit outranks a corrected one.
                AddFieldedTermQueries(builder, term, boostScale: 0.35f);
            }

            // Extra clauses for documents containing "toggle" when the query asks to start
            // something in an analysis domain, for example "run wind" or "turn on daylight".
            if (ShouldBoostAnalysisToggleTerms(queryTerms, fuzzyTerms))
            {
                AddShould(builder, new TermQuery(new Term(NameField, "toggle")), 40f);
                AddShould(builder, new TermQuery(new Term(KeywordsField, "toggle")), 30f);
                AddShould(builder, new TermQuery(new Term(RetrievalField, "toggle")), 10f);
            }

            // Only a query with no letters or digits, such as "!", leaves the builder empty. Every
            // document then matches equally, and the final order falls to source and name.
            return builder.Clauses.Count == 0 ? new MatchAllDocsQuery() : builder;
        }

        /// <summary>
        /// True only when the typed terms contain an activation verb (run, start, activate, enable,
        /// or both turn and on) and either the typed or the fuzzy terms contain an analysis domain
        /// word. Verbs are not checked among fuzzy terms.
        /// </summary>
        private static bool ShouldBoostAnalysisToggleTerms(IReadOnlyCollection<string> queryTerms, IReadOnlyCollection<string> fuzzyTerms)
        {
            if (!(ContainsTerm(queryTerms, "run") ||
                ContainsTerm(queryTerms, "start") ||
                ContainsTerm(queryTerms, "activate") ||
                ContainsTerm(queryTerms, "enable") ||
                (ContainsTerm(queryTerms, "turn") && ContainsTerm(queryTerms, "on"))))
            {
                return false;
            }

            // Fuzzy terms count for the domain word, so a misspelling such as "dayligt" that
            // expands to "daylight" (if that word is in the vocabulary) still triggers the boost.
            return ContainsAnalysisToggleDomainTerm(queryTerms) || ContainsAnalysisToggleDomainTerm(fuzzyTerms);
        }

        private static bool ContainsTerm(IEnumerable<string> terms, string expected)
        {
            foreach (var term in terms)
            {
                if (term.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsAnalysisToggleDomainTerm(IEnumerable<string> terms)
        {
            foreach (var term in terms)
            {
                if (IsAnalysisToggleDomainTerm(term))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The seven analysis module names plus the generic word "analysis"; these are the same
        /// modules listed in AnalysisModules.
        /// </summary>
        private static bool IsAnalysisToggleDomainTerm(string term)
        {
            return term.Equals("analysis", StringComparison.OrdinalIgnoreCase)
                || term.Equals("sunlight", StringComparison.OrdinalIgnoreCase)
                || term.Equals("daylight", StringComparison.OrdinalIgnoreCase)
                || term.Equals("wind", StringComparison.OrdinalIgnoreCase)
                || term.Equals("microclimate", StringComparison.OrdinalIgnoreCase)
                || term.Equals("stormwater", StringComparison.OrdinalIgnoreCase)
                || term.Equals("earthworks", StringComparison.OrdinalIgnoreCase)
                || term.Equals("views", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For each query term of four or more characters that is not in the vocabulary, collects
        /// up to four vocabulary words within a small edit distance. Candidates must share the
        /// first letter and be at least four characters long.
        /// </summary>
        private IReadOnlyList<string> ExpandFuzzyTerms(IReadOnlyList<string> originalTerms, IReadOnlyCollection<string> existingTerms)
        {
            var results = new List<string>();
            foreach (var term in originalTerms)
            {
                // Short terms are skipped because one edit on three letters would match too many
                // words; known words are skipped because they need no correction.
                if (term.Length < 4 || _vocabularyLookup.Contains(term))
                {
                    continue;
                }

                // Terms of 4 to 5 characters allow one edit, longer terms allow two. For example,
                // "colr" (4) reaches "color" at distance 1, but "colors" is excluded because its
                // length differs by 2.
                var maxDistance = term.Length <= 5 ? 1 : 2;
                var first = term[0];
                // The cheap filters (first letter, length difference) run before the edit
                // distance, which is computed only for survivors. A distance of -1 means the
                // candidate was over the bound.
                var candidates = _vocabulary
                    .Where(candidate =>
                        !existingTerms.Contains(candidate) &&
                        candidate.Length >= 4 &&
                        candidate[0] == first &&
                        Math.Abs(candidate.Length - term.Length) <= maxDistance)
                    .Select(candidate => new { Term = candidate, Distance = BoundedEditDistance(term, candidate, maxDistance) })
                    .Where(candidate => candidate.Distance >= 0)
                    .OrderBy(candidate => candidate.Distance)
                    .ThenBy(candidate => candidate.Term.Length)
                    .ThenBy(candidate => candidate.Term, StringComparer.OrdinalIgnoreCase)
                    .Take(4)
                    .Select(candidate => candidate.Term);
                results.AddRange(candidates);
            }

            // Different misspelled terms can expand to the same word, so duplicates are removed
            // ignoring case.
            return results.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Adds one SHOULD clause per text field for the term. The exact-name field is not
        /// included, since that field holds whole names.
        /// </summary>
        private static void AddFieldedTermQueries(BooleanQuery query, string term, float boostScale = 1f)
        {
            AddShould(query, new TermQuery(new Term(NameField, term)), 9f * boostScale);
            AddShould(query, new TermQuery(new Term(KeywordsField, term)), 7f * boostScale);
            AddShould(query, new TermQuery(new Term(DescriptionField, term)), 4f * boostScale);
            AddShould(query, new TermQuery(new Term(ParametersField, term)), 2f * boostScale);
            AddShould(query, new TermQuery(new Term(RetrievalField, term)), 1f * boostScale);
        }

        /// <summary>
        /// Sets the boost on the clause object itself before adding it, so each call must receive a
        /// fresh clause.
        /// </summary>
        private static void AddShould(BooleanQuery query, Query clause, float boost)
        {
            clause.Boost = boost;
            query.Add(clause, Occur.SHOULD);
        }

        /// <summary>
        /// Assembles the catch-all text field. Each piece is repeated by its weight, so the name,
        /// its split words and the keywords appear four times each, and the description three
        /// times.
        /// </summary>
        private static string BuildRetrievalText(
            syrarix.Data.ToolDefinition tool,
            AssistantToolSource source,
            bool stateChanging,
            string searchKeywordText,
            IReadOnlyList<string> keywords)
        {
            var sb = new StringBuilder();
            var name = tool.function.name ?? string.Empty;
            var description = tool.function.description ?? string.Empty;

            // Short identifiers should carry enough signal to compete with long descriptions and parameter text.
            AppendWeighted(sb, name, 4);
            AppendWeighted(sb, SplitIdentifier(name), 4);
            AppendWeighted(sb, description, 3);
            AppendWeighted(sb, source.ToString(), 1);
            // A fixed read-or-write vocabulary chosen by stateChanging, so verbs like "change" or
            // "inspect" reach the right kind of tool even when its name lacks them.
            AppendWeighted(sb, stateChanging ? "action change update mutate write execute" : "read inspect observe state current get search fetch", 2);
            AppendWeighted(sb, BuildParameterText(tool.function.parameters), 2);
            AppendWeighted(sb, string.Join(' ', keywords), 4);
            // The search keyword text already holds the source and the read-or-write words once
            // more, so those phrases build up across both inputs.
            AppendWeighted(sb, searchKeywordText, 2);
            return sb.ToString();
        }

        /// <summary>
        /// Collects short keyword phrases (at most four tokens each, lowercased) from module,
        /// action, control, parameter and documentation sources.
        /// </summary>
        private static IReadOnlyList<string> BuildKeywordList(syrarix.Data.ToolDefinition tool)
        {
            // The sorted set ignores case, so the result is alphabetical with no case-only
            // duplicates.
            var keywords = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var name = tool.function.name ?? string.Empty;
            var description = tool.function.description ?? string.Empty;

            AddModuleKeywords(keywords, name, description);
            AddActionKeywords(keywords, name);
            AddControlKeywords(keywords, name, description);
            AddParameterKeywords(keywords, tool.function.parameters);
            foreach (var keyword in GetUiKeywordLabels(name, description))
            {
                AddKeyword(keywords, keyword);
            }
            // Runs last so it can see season words contributed by any earlier step, including
            // parameter enums.
            AddSeasonCompanions(keywords);

            return keywords.ToArray();
        }

        /// <summary>
        /// Text for the name field: the raw name four times, the split words six times, the
        /// normalized name twice, plus compound-identifier hints. For "wind_set_domain" the split
        /// words are "wind set domain" and the normalized form is "windsetdomain".
        /// </summary>
        private static string BuildNameText(string name)
        {
            var sb = new StringBuilder();
            AppendWeighted(sb, name, 4);
            AppendWeighted(sb, SplitIdentifier(name), 6);
            AppendWeighted(sb, NormalizeExactName(name), 2);
            AppendCompoundIdentifierHints(sb, name);
            return sb.ToString();
        }

        /// <summary>
        /// Produces the synonym and hint text that feeds the retrieval field and the vocabulary.
        /// Documentation labels (titles, tooltips and option labels) are each repeated five times.
        /// </summary>
        private static string BuildSearchKeywordText(syrarix.Data.ToolDefinition tool, AssistantToolSource source, bool stateChanging)
        {
            var sb = new StringBuilder();
            var name = tool.function.name ?? string.Empty;
            var description = tool.function.description ?? string.Empty;
            AppendWeighted(sb, source.ToString(), 1);
            AppendWeighted(sb, stateChanging ? "action change update mutate write execute" : "read inspect observe state current get search fetch", 2);
            AppendToolSynonyms(sb, name, description);
            AppendActionKeywordHints(sb, name);
            AppendCompoundIdentifierHints(sb, name);
            foreach (var labelKeyword in GetUiLabelKeywords(name, description))
            {
                AppendWeighted(sb, labelKeyword, 5);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gathers tokens from every text that reaches the index, so any word that could score also
        /// counts as correctly spelled for fuzzy expansion. It recomputes name text and search
        /// keyword text rather than reading stored fields.
        /// </summary>
        private static IReadOnlyList<string> BuildVocabulary(IEnumerable<AssistantToolCatalogEntry> entries)
        {
            var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                foreach (var token in Tokenize(BuildNameText(entry.Name)))
                {
                    terms.Add(token);
                }
                foreach (var token in Tokenize(entry.Tool.function.description ?? string.Empty))
                {
                    terms.Add(token);
                }
                foreach (var token in Tokenize(BuildParameterText(entry.Tool.function.parameters)))
                {
                    terms.Add(token);
                }
                foreach (var keyword in entry.Keywords)
                {
                    foreach (var token in Tokenize(keyword))
                    {
                        terms.Add(token);
                    }
                }
                foreach (var token in Tokenize(BuildSearchKeywordText(entry.Tool, entry.Source, entry.StateChanging)))
                {
                    terms.Add(token);
                }
                foreach (var token in Tokenize(entry.RetrievalText))
                {
                    terms.Add(token);
                }
            }

            // Sorted case-insensitively, so the fuzzy candidate scan and its final ordering do not
            // depend on the order of the entries.
            return terms.OrderBy(term => term, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Adds module keywords from the name's prefix. The analysis statistics tool belongs to no
        /// single module, so it gets six analysis module names without their synonyms and returns
        /// early.
        /// </summary>
        private static void AddModuleKeywords(SortedSet<string> keywords, string name, string description)
        {
            if (name.Equals("get_analysis_stats", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "sunlight", "daylight", "wind", "microclimate", "stormwater", "earthworks");
                return;
            }

            // "wind_set_domain" gives "wind"; a name without an underscore, or starting with one,
            // gives null and adds nothing.
            var modulePrefix = TryGetModulePrefix(name);
            if (IsKnownModulePrefix(modulePrefix))
            {
                AddKeywordsForModule(keywords, modulePrefix!);
            }
        }

        /// <summary>
        /// Maps verb patterns in the tool name to plain keywords by substring tests on the
        /// lowercased name; several patterns can apply to one name.
        /// </summary>
        private static void AddActionKeywords(SortedSet<string> keywords, string name)
        {
            var lowerName = name.ToLowerInvariant();
            if (lowerName.Contains("_set_") || lowerName.StartsWith("set_", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "set", "change");
            }
            // Toggle setters also answer enable, disable, run, start and show requests.
            if (lowerName.Contains("set_toggle"))
            {
                AddKeywords(keywords, "enable", "disable", "run", "start", "show");
            }
            if (lowerName.Contains("_get_") || lowerName.StartsWith("get_", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "get", "read", "current");
            }
            if (lowerName.Contains("_add"))
            {
                AddKeywords(keywords, "add", "assign");
            }
            if (lowerName.Contains("_remove"))
            {
                AddKeywords(keywords, "remove", "clear", "unassign");
            }
            if (lowerName.Contains("_select"))
            {
                AddKeywords(keywords, "select", "pick");
            }
            if (lowerName.Contains("_search") || lowerName.StartsWith("search_", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "search", "find");
            }
        }

        /// <summary>
        /// Adds control-specific keyword phrases, from exact names for a few tools and from
        /// substrings of the name after its first word.
        /// </summary>
        private static void AddControlKeywords(SortedSet<string> keywords, string name, string description)
        {
            // "sunlight_add_analysisObjects" splits into "sunlight add analysis objects". Skipping
            // the first word and joining the rest gives "addanalysisobjects", which is tested with
            // Contains below.
            var nameTerms = SplitIdentifier(name).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var lowerName = name.ToLowerInvariant();
            var afterPrefixName = string.Join(' ', nameTerms.Skip(1));
            var lowerAfterPrefix = string.Concat(nameTerms.Skip(1)).ToLowerInvariant();
            // The description is included only for the emitter test below.
            var searchableDescription = (afterPrefixName + " " + description).ToLowerInvariant();

            if (name.Equals("get_analysis_stats", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "analysis stats", "result statistics", "hud stats", "summary", "distribution", "percentages", "area totals");
            }
            if (name.Equals("get_current_settings", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "current settings", "state", "compact state", "active module");
            }
            if (name.Equals("get_weather_stats", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "weather stats", "wind speed", "exceedance", "threshold", "season", "spring", "summer", "autumn", "fall", "winter");
            }
            if (name.Equals("get_project_context", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "project context", "location", "design year", "climate summary");
            }
            if (name.Equals("get_syrarix_app_info", StringComparison.OrdinalIgnoreCase))
            {
                AddKeywords(keywords, "app info", "version", "updates");
            }

            var hasAdd = HasToolAction(lowerName, "add");
            var hasRemove = HasToolAction(lowerName, "remove");
            if (lowerAfterPrefix.Contains("analysisobjects"))
            {
                AddKeywords(keywords, "analysis objects", "add objects", "generic objects", "primary geometry", "result surfaces", "receivers");
                // "add objects" and "generic objects" stay only on tools that add and do not
                // remove.
                if (!hasAdd || hasRemove)
                {
                    keywords.Remove("add objects");
                    keywords.Remove("generic objects");
                }
            }
            if (lowerAfterPrefix.Contains("contextobjects"))
            {
                AddKeywords(keywords, "context objects", "secondary geometry", "obstructions", "shadow casters", "surrounding geometry");
            }
            if (lowerAfterPrefix.Contains("focusobjects") || lowerAfterPrefix.Contains("selectedobjects"))
            {
                AddKeywords(keywords, "focus objects", "selected objects", "highlight shadows", "specific object", "single shadow");
            }
            if (lowerAfterPrefix.Contains("emitterobjects") || searchableDescription.Contains("emitter"))
            {
                AddKeywords(keywords, "emitters", "emitter curves", "streamlines");
            }
            if (lowerAfterPrefix.Contains("domain"))
            {
                AddKeywords(keywords, "domain", "boundary", "simulation area");
            }
            if (lowerAfterPrefix.Contains("resultfilter"))
            {
                AddKeywords(keywords, "result filter", "threshold", "range", "range slider", "legend", "hud");
            }
            if (lowerAfterPrefix.Contains("colorscheme"))
            {
                AddKeywords(keywords, "color scheme", "palette", "colors");
            }
            if (lowerAfterPrefix.Contains("gradient"))
            {
                AddKeywords(keywords, "gradient", "preset", "color ramp");
            }
            if (lowerAfterPrefix.Contains("color"))
            {
                AddKeywords(keywords, "color", "colors");
            }
            if (lowerAfterPrefix.Contains("resolution"))
            {
                AddKeywords(keywords, "resolution", "grid size", "spacing");
            }
            if (lowerAfterPrefix.Contains("expertmode"))
            {
                AddKeywords(keywords, "expert mode", "advanced settings", "advanced options");
            }
            // The else keeps general statistics keywords off the expand-panel tool, whose name
            // also contains "statistics".
            if (lowerAfterPrefix.Contains("statisticsexpanded"))
            {
                AddKeywords(keywords, "statistics panel", "hud stats", "expand stats");
            }
            else if (lowerAfterPrefix.Contains("statistics"))
            {
                AddKeywords(keywords, "statistics", "stats", "hud");
            }
            if (lowerAfterPrefix.Contains("doublesidedanalysis"))
            {
                AddKeywords(keywords, "sides", "single sided", "double sided", "surface normals");
            }
            if (lowerAfterPrefix.Contains("receivercoverdistance"))
            {
                AddKeywords(keywords, "max gap", "receiver cover distance", "advanced");
            }
            // Matches whole words such as "month", and also words that end with one, such as
            // "startday" ending in "day".
            if (HasControlTerm(nameTerms, "date") || HasControlTerm(nameTerms, "month") || HasControlTerm(nameTerms, "day") || HasControlTerm(nameTerms, "hour"))
            {
                AddKeywords(keywords, "date", "time", "month", "day", "hour", "season");
            }
            if (lowerAfterPrefix.Contains("location"))
            {
                AddKeywords(keywords, "location", "latitude", "longitude", "coordinates");
            }
            if (lowerAfterPrefix.Contains("designyear"))
            {
                AddKeywords(keywords, "design year", "projection year", "climate projections");
            }
        }

        /// <summary>
        /// Adds the module name and, for known modules, a few domain synonyms. An unknown module
        /// gets only its own name.
        /// </summary>
        private static void AddKeywordsForModule(SortedSet<string> keywords, string module, bool includeSynonyms = true)
        {
            AddKeyword(keywords, module);
            if (!includeSynonyms)
            {
                return;
            }

            switch (module)
            {
                case "sunlight":
                    AddKeywords(keywords, "sun hours", "solar exposure");
                    break;
                case "daylight":
                    AddKeywords(keywords, "daylight factor", "vsc", "sky visibility");
                    break;
                case "wind":
                    AddKeywords(keywords, "wind speed", "wind analysis");
                    break;
                case "microclimate":
                    AddKeywords(keywords, "comfort", "utci");
                    break;
                case "stormwater":
                    AddKeywords(keywords, "runoff", "drainage");
                    break;
                case "earthworks":
                    AddKeywords(keywords, "cut fill", "terrain");
                    break;
                case "views":
                    AddKeywords(keywords, "visibility", "viewpoint");
                    break;
                case "display":
                    AddKeywords(keywords, "ui", "interface");
                    break;
            }
        }

        /// <summary>
        /// Only the seven analysis modules and "display" count; other prefixes add no module
        /// keywords.
        /// </summary>
        private static bool IsKnownModulePrefix(string? prefix)
        {
            return !string.IsNullOrWhiteSpace(prefix) &&
                   (AnalysisModules.Contains(prefix, StringComparer.OrdinalIgnoreCase) ||
                    prefix.Equals("display", StringComparison.OrdinalIgnoreCase));
        }

        private static readonly string[] AnalysisModules = { "sunlight", "daylight", "wind", "microclimate", "stormwater", "earthworks", "views" };

        /// <summary>
        /// Skips the first word, which is treated as the module prefix.
        /// </summary>
        private static bool HasControlTerm(string[] nameTerms, string term)
        {
            return nameTerms.Skip(1).Any(value => value.Equals(term, StringComparison.OrdinalIgnoreCase) || value.EndsWith(term, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works on any parameter object by round-tripping it through JSON. Any serialization or
        /// parse failure is swallowed, so a bad schema simply adds no keywords.
        /// </summary>
        private static void AddParameterKeywords(SortedSet<string> keywords, object parameters)
        {
            try
            {
                using var document = JsonDocument.Parse(JsonSerializer.Serialize(parameters));
                AddParameterKeywords(keywords, document.RootElement);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads only the top-level "properties" object; nested schemas contribute nothing here,
        /// unlike BuildParameterText, which walks the whole tree.
        /// </summary>
        private static void AddParameterKeywords(SortedSet<string> keywords, JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // A property "seasonName" becomes the keyword "season name".
            if (element.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in properties.EnumerateObject())
                {
                    AddKeyword(keywords, SplitIdentifier(property.Name));
                    AddSmallEnumKeywords(keywords, property.Value);
                }
            }
        }

        /// <summary>
        /// Adds string enum values as keywords only when the enum has at most ten items; larger
        /// lists are skipped entirely.
        /// </summary>
        private static void AddSmallEnumKeywords(SortedSet<string> keywords, JsonElement schema)
        {
            if (!schema.TryGetProperty("enum", out var enumValues) || enumValues.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            var values = enumValues.EnumerateArray().ToArray();
            if (values.Length > 10)
            {
                return;
            }

            foreach (var value in values)
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    AddKeyword(keywords, value.GetString());
                }
            }
        }

        /// <summary>
        /// Labels from the module's documentation entries that match this tool: titles, tooltips
        /// and option labels. They are used as weighted text, so long tooltips are kept in full.
        /// </summary>
        private static IReadOnlyList<string> GetUiLabelKeywords(string name, string description)
        {
            var modulePrefix = TryGetModulePrefix(name);
            // Any prefix is tried here, not only the known modules.
            if (string.IsNullOrWhiteSpace(modulePrefix))
            {
                return Array.Empty<string>();
            }

            IReadOnlyDictionary<string, syrarix.Data.DocumentationEntry> entries;
            try
            {
                // A lookup failure is treated as having no documentation, so entry creation still
                // succeeds.
                entries = syrarix.Data.DocumentationCatalog.GetEntries(modulePrefix);
            }
            catch
            {
                return Array.Empty<string>();
            }

            var labels = new List<string>();
            foreach (var entry in entries.Values)
            {
                if (!DocumentationEntryMatchesTool(name, description, entry))
                {
                    continue;
                }

                AddToolLabel(labels, name, entry.Title);
                AddToolLabel(labels, name, entry.Tooltip);
                if (entry.OptionGuides != null)
                {
                    foreach (var guide in entry.OptionGuides)
                    {
                        AddToolLabel(labels, name, guide.Label);
                    }
                }
            }

            return labels.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Same matching as GetUiLabelKeywords but without tooltips; the results become keyword
        /// phrases, where AddKeyword drops any label over four tokens.
        /// </summary>
        private static IReadOnlyList<string> GetUiKeywordLabels(string name, string description)
        {
            var modulePrefix = TryGetModulePrefix(name);
            if (string.IsNullOrWhiteSpace(modulePrefix))
            {
                return Array.Empty<string>();
            }

            IReadOnlyDictionary<string, syrarix.Data.DocumentationEntry> entries;
            try
            {
                entries = syrarix.Data.DocumentationCatalog.GetEntries(modulePrefix);
            }
            catch
            {
                return Array.Empty<string>();
            }

            var labels = new List<string>();
            foreach (var entry in entries.Values)
            {
                if (!DocumentationEntryMatchesTool(name, description, entry))
                {
                    continue;
                }

                AddToolLabel(labels, name, entry.Title);
                if (entry.OptionGuides != null)
                {
                    foreach (var guide in entry.OptionGuides)
                    {
                        AddToolLabel(labels, name, guide.Label);
                    }
                }
            }

            return labels.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Decides whether a documentation entry describes this tool, using three routes: the
        /// name's control part appears in the entry id, the entry title appears in the tool text,
        /// or a role pair matches. All comparisons use normalized text with no spaces or
        /// separators.
        /// </summary>
        private static bool DocumentationEntryMatchesTool(string name, string description, syrarix.Data.DocumentationEntry entry)
        {
            // Name and description are merged and stripped of spaces, so a title "Max Gap" matches
            // when the description contains "max gap".
            var searchableToolText = NormalizeExactName(name + " " + description);
            var actionPrefix = RemoveToolActionPrefix(name);
            var normalizedId = NormalizeExactName(entry.Id);
            var normalizedTitle = NormalizeExactName(entry.Title);
            // "sunlight_set_doubleSidedAnalysis" reduces to "doublesidedanalysis", which matches
            // an id such as "double-sided-analysis" once it is normalized. The whitespace check
            // matters because an empty string is contained in every id.
            if (!string.IsNullOrWhiteSpace(actionPrefix) && normalizedId.Contains(actionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // An empty title would likewise match any text, hence the guard.
            if (!string.IsNullOrWhiteSpace(normalizedTitle) && searchableToolText.Contains(normalizedTitle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Role pairs link tool naming to documentation naming, for example a tool mentioning
            // "contextobjects" with an entry id containing "context-meshes" or "context".
            return MatchesRole(searchableToolText, entry.Id, "analysisobjects", "analysis-meshes", "analysis") ||
                   MatchesRole(searchableToolText, entry.Id, "contextobjects", "context-meshes", "context") ||
                   MatchesRole(searchableToolText, entry.Id, "focusobjects", "selected-objects", "selectedobjects") ||
                   MatchesRole(searchableToolText, entry.Id, "selectedobjects", "selected-objects", "focus") ||
                   MatchesRole(searchableToolText, entry.Id, "emitterobjects", "emitters", "emitters") ||
                   MatchesRole(searchableToolText, entry.Id, "doublesidedanalysis", "sides", "sides") ||
                   MatchesRole(searchableToolText, entry.Id, "receivercoverdistance", "receiver-cover-distance", "maxgap") ||
                   MatchesRole(searchableToolText, entry.Id, "statisticsexpanded", "statistics", "statistics");
        }

        /// <summary>
        /// True when the tool text contains the tool token and the normalized documentation id
        /// contains either the normalized documentation token or the normalized title token.
        /// </summary>
        private static bool MatchesRole(string toolText, string documentationId, string toolToken, string documentationToken, string titleToken)
        {
            var normalizedId = NormalizeExactName(documentationId);
            return toolText.Contains(toolToken, StringComparison.OrdinalIgnoreCase) &&
                   (normalizedId.Contains(NormalizeExactName(documentationToken), StringComparison.OrdinalIgnoreCase) ||
                    normalizedId.Contains(NormalizeExactName(titleToken), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the lowercased text before the first underscore, or null when there is no
        /// underscore or it is the first character.
        /// </summary>
        private static string? TryGetModulePrefix(string name)
        {
            var index = name.IndexOf('_');
            return index <= 0 ? null : name[..index].Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Drops the first word and any run of action verbs after it, then joins the rest with no
        /// spaces. "wind_set_domain" gives "domain", and a one-word name gives an empty string.
        /// </summary>
        private static string RemoveToolActionPrefix(string name)
        {
            var terms = SplitIdentifier(name).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (terms.Length == 0)
            {
                return string.Empty;
            }

            // Starts at 1 because the first word is taken as the module prefix, not as an action.
            var start = 1;
            while (start < terms.Length && (
                terms[start].Equals("set", StringComparison.OrdinalIgnoreCase) ||
                terms[start].Equals("add", StringComparison.OrdinalIgnoreCase) ||
                terms[start].Equals("select", StringComparison.OrdinalIgnoreCase) ||
                terms[start].Equals("remove", StringComparison.OrdinalIgnoreCase) ||
                terms[start].Equals("clear", StringComparison.OrdinalIgnoreCase)))
            {
                start++;
            }

            return string.Concat(terms.Skip(start));
        }

        private static void AddLabel(List<string> labels, string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            labels.Add(label.Trim());
        }

        /// <summary>
        /// Keeps a non-blank label only if its leading verb does not contradict the tool's own
        /// action.
        /// </summary>
        private static void AddToolLabel(List<string> labels, string toolName, string label)
        {
            if (string.IsNullOrWhiteSpace(label) || !ToolLabelMatchesAction(toolName, label))
            {
                return;
            }

            AddLabel(labels, label);
        }

        private static bool ToolLabelMatchesAction(string toolName, string label)
        {
            var labelTerms = Tokenize(label).ToArray();
            if (labelTerms.Length == 0)
            {
                return false;
            }

            // Only the first token counts. "Add selected objects" is rejected for a remove tool,
            // and "Clear all" is rejected for an add tool.
            var first = labelTerms[0];
            if (HasToolAction(toolName, "remove") &&
                (first.Equals("add", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("set", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("select", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("choose", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            if (HasToolAction(toolName, "add") &&
                (first.Equals("remove", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("clear", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("delete", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A substring test: the action follows an underscore anywhere in the name, or opens the
        /// name. "sunlight_add_x" and "add_x" both have "add".
        /// </summary>
        private static bool HasToolAction(string toolName, string action)
        {
            var lowerName = toolName.ToLowerInvariant();
            return lowerName.Contains("_" + action, StringComparison.OrdinalIgnoreCase) ||
                   lowerName.StartsWith(action + "_", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddKeywords(SortedSet<string> keywords, params string[] values)
        {
            foreach (var value in values)
            {
                AddKeyword(keywords, value);
            }
        }

        /// <summary>
        /// Normalizes a phrase to lowercase tokens joined by single spaces, and rejects blank text,
        /// text with no token of two or more characters, or more than maxTerms tokens. "Sun-Hours"
        /// becomes "sun hours".
        /// </summary>
        private static void AddKeyword(SortedSet<string> keywords, string? value, int maxTerms = 4)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var terms = Tokenize(value).ToArray();
            if (terms.Length == 0 || terms.Length > maxTerms)
            {
                return;
            }

            keywords.Add(string.Join(' ', terms));
        }

        /// <summary>
        /// Adds all five season words, including "fall", when either "summer" or "winter" is
        /// already present.
        /// </summary>
        private static void AddSeasonCompanions(SortedSet<string> keywords)
        {
            // Seasonal metadata terms imply the four-season enum as companion query vocabulary.
            if (keywords.Contains("summer") || keywords.Contains("winter"))
            {
                AddKeywords(keywords, "spring", "summer", "autumn", "fall", "winter");
            }
        }

        /// <summary>
        /// Appends the split-identifier form so both the raw and the split spellings get tokenized.
        /// </summary>
        private static string BuildQueryText(string query)
        {
            return query + " " + SplitIdentifier(query);
        }

        /// <summary>
        /// Appends domain synonym blocks chosen by substring tests on the name, its split words and
        /// the description. Several blocks can apply to one tool, and their weights add up.
        /// </summary>
        private static void AppendToolSynonyms(StringBuilder sb, string name, string description)
        {
            // Includes the split form so camelCase names such as "contextObjects" still contain
            // separate words, while "contextobjects" checks see the lowercased raw name.
            var searchableName = $"{name} {SplitIdentifier(name)} {description}".ToLowerInvariant();
            if (searchableName.Contains("sunlight"))
            {
                // Variant spellings such as "sunlite", "pallete" and "blu" become indexed terms
                // and vocabulary words, so queries with them match directly and skip fuzzy
                // expansion.
                AppendWeighted(sb, "sun sunlight sunlite sun hours sunhours solar exposure shade shadow shadows daylighting", 3);
            }
            if (searchableName.Contains("daylight"))
            {
                AppendWeighted(sb, "daylight daylighting natural light daylight autonomy vsc sky", 3);
            }
            if (searchableName.Contains("microclimate"))
            {
                AppendWeighted(sb, "microclimate comfort utci heat cold thermal wind shade", 3);
            }
            if (searchableName.Contains("stormwater"))
            {
                AppendWeighted(sb, "stormwater rain rainfall runoff drainage water flooding blue green", 3);
            }
            if (searchableName.Contains("earthworks"))
            {
                AppendWeighted(sb, "earthworks terrain grade grading cut fill cutfill excavation embankment", 3);
            }
            if (searchableName.Contains("views"))
            {
                AppendWeighted(sb, "views view visibility sightline viewpoint visual corridor", 3);
            }
            if (searchableName.Contains("toggle") ||
                searchableName.Contains("enable") ||
                searchableName.Contains("disable") ||
                searchableName.Contains("active") ||
                searchableName.Contains("visible"))
            {
                AppendWeighted(sb, "enable disable activate deactivate turn on turn off show hide visible visibility active inactive", 3);
            }
            if (searchableName.Contains("run") ||
                searchableName.Contains("analysis") ||
                searchableName.Contains("analyze") ||
                searchableName.Contains("analyse") ||
                searchableName.Contains("calculate") ||
                searchableName.Contains("compute"))
            {
                AppendWeighted(sb, "run start analyze analyse calculate compute evaluate simulation result results", 2);
            }
            // The same analysis-object hint text is also appended by
            // AppendCompoundIdentifierHints, and BuildSearchKeywordText calls both, so a matching
            // tool carries it fourteen times.
            if (searchableName.Contains("analysisobjects"))
            {
                AppendWeighted(sb, BuildAnalysisObjectHintText(name), 7);
            }
            if (searchableName.Contains("contextobjects"))
            {
                AppendWeighted(sb, "context objects secondary objects context geometry surrounding geometry shading obstacles environment blockers shadow casters obstruction no results do not display results", 4);
            }
            if (searchableName.Contains("selectedobjects"))
            {
                AppendWeighted(sb, "selected objects selection focus focus objects target objects highlight shadows specific object shadow selected geometry", 4);
            }
            if (searchableName.Contains("focusobjects"))
            {
                AppendWeighted(sb, "focus objects selection selected objects highlight shadows specific object isolate shadow single shadow geometry", 4);
            }
            if (searchableName.Contains("emitter"))
            {
                AppendWeighted(sb, "emitter source wind source particle source curve curves particles flow", 3);
            }
            if (searchableName.Contains("domain"))
            {
                AppendWeighted(sb, "domain bounds boundary analysis area simulation region extent box", 3);
            }
            if (searchableName.Contains("stat") ||
                searchableName.Contains("percentage") ||
                searchableName.Contains("distribution"))
            {
                AppendWeighted(sb, "statistics stats hud summary values percentages distribution area totals result results", 3);
            }
            if (searchableName.Contains("weather") || searchableName.Contains("wind"))
            {
                AppendWeighted(sb, "weather climate wind speed direction rose period threshold exceedance frequency", 2);
            }
            if (searchableName.Contains("gradient"))
            {
                AppendWeighted(sb, "gradient legend preset min max filter ramp display", 2);
            }
            if (searchableName.Contains("filter") ||
                searchableName.Contains("threshold") ||
                searchableName.Contains("range slider"))
            {
                AppendWeighted(sb, "filter threshold range slider legend hud handles above below at least more than less than only isolate visible values", 4);
            }
            if (searchableName.Contains("color") || searchableName.Contains("colour"))
            {
                AppendWeighted(sb, "colors colour palette pallete scheme blue blu appearance", 3);
            }
            if (searchableName.Contains("location") || searchableName.Contains("latitude") || searchableName.Contains("longitude"))
            {
                AppendWeighted(sb, "location site address coordinates latitude longitude map place geolocation", 2);
            }
        }

        /// <summary>
        /// Adds weighted verb synonyms for the action patterns in the name. Only "_set_" and
        /// "_get_" in the middle of the name count here, unlike AddActionKeywords, which also
        /// accepts them at the start.
        /// </summary>
        private static void AppendActionKeywordHints(StringBuilder sb, string name)
        {
            var lowerName = name.ToLowerInvariant();
            if (lowerName.Contains("_set_"))
            {
                AppendWeighted(sb, "set change update modify adjust configure make switch choose", 3);
            }
            // At weight 9 these verbs outweigh the other hint blocks, so activation-style queries
            // favour toggle tools.
            if (lowerName.Contains("set_toggle"))
            {
                // Analysis toggles should dominate analysis run/start/activate requests.
                AppendWeighted(sb, "start run activate turn on enable analysis", 9);
                AppendWeighted(sb, "disable deactivate turn off", 5);
                AppendWeighted(sb, "show visible visibility", 2);
            }
            if (lowerName.Contains("_get_"))
            {
                AppendWeighted(sb, "get read current show inspect report return fetch", 3);
            }
            if (lowerName.Contains("_add"))
            {
                AppendWeighted(sb, "add assign include append selected selection put use", 3);
            }
            if (lowerName.Contains("_remove"))
            {
                AppendWeighted(sb, "remove delete clear unassign exclude", 3);
            }
            if (lowerName.Contains("_select"))
            {
                AppendWeighted(sb, "select pick choose highlight", 3);
            }
            if (lowerName.Contains("focusobjects"))
            {
                AppendWeighted(sb, "focus object highlight shadows specific object isolate one object shadow focus", 4);
            }
            if (lowerName.Contains("resolution"))
            {
                AppendWeighted(sb, "resolution grid size spacing sample distance quality detail", 4);
            }
        }

        /// <summary>
        /// Hints for compound identifiers. Used for both the name field (through BuildNameText) and
        /// the search keyword text, so these words can score in the heavily boosted name field.
        /// </summary>
        private static void AppendCompoundIdentifierHints(StringBuilder sb, string name)
        {
            var lowerName = name.ToLowerInvariant();
            // Removing underscores lets "expert_mode" and "expertMode" (lowercased to
            // "expertmode") both match "expertmode".
            var flattenedName = lowerName.Replace("_", string.Empty);

            if (lowerName.Contains("analysisobjects"))
            {
                AppendWeighted(sb, BuildAnalysisObjectHintText(name), 7);
            }
            if (lowerName.Contains("contextobjects"))
            {
                AppendWeighted(sb, "context objects secondary objects context geometry surrounding geometry buildings obstacles blockers environment shadow casters obstruction no results do not display results", 4);
            }
            if (lowerName.Contains("selectedobjects"))
            {
                AppendWeighted(sb, "selected objects selection focus focus objects target objects highlight shadows specific object selected geometry", 4);
            }
            if (lowerName.Contains("focusobjects"))
            {
                AppendWeighted(sb, "focus objects selection selected objects highlight shadows specific object isolate shadow single shadow geometry", 5);
            }
            if (flattenedName.Contains("expertmode"))
            {
                AppendWeighted(sb, "expert mode advanced controls power user", 4);
            }
            if (flattenedName.Contains("doublesidedanalysis"))
            {
                AppendWeighted(sb, "sides side single double sided two sided double sided analysis open meshes surface normals advanced", 6);
            }
            if (flattenedName.Contains("resultfilter"))
            {
                AppendWeighted(sb, "result filter filter results minimum maximum threshold above below at least more than less than only visible values range range slider legend hud handles isolate", 6);
            }
            if (flattenedName.Contains("colorscheme"))
            {
                AppendWeighted(sb, "color scheme colour scheme colors colours palette pallete appearance blue blu", 4);
            }
            // Needs the literal underscore, so "weatherStats" does not match this test.
            if (lowerName.Contains("weather_stats"))
            {
                AppendWeighted(sb, "weather wind speed stats statistics threshold above exceedance percentage percentages seasonal season spring summer autumn fall winter period mps meters per second", 10);
            }
            // As in AddControlKeywords, the expand-panel tool is kept out of the general
            // statistics block.
            if (flattenedName.Contains("statisticsexpanded"))
            {
                AppendWeighted(sb, "statistics stats panel expand collapse show hide", 3);
            }
            else if (lowerName.Contains("statistics"))
            {
                AppendWeighted(sb, "statistics stats panel summary values percentages percentage distribution result results show", 8);
            }
        }

        /// <summary>
        /// Flattens a parameter schema to text; a failure yields an empty string.
        /// </summary>
        private static string BuildParameterText(object parameters)
        {
            var sb = new StringBuilder();
            AppendParameterText(sb, parameters);
            return sb.ToString();
        }

        /// <summary>
        /// Base hint text for analysis-object tools plus one verb block. Add is checked first, so a
        /// name with both add and remove gets only the add words.
        /// </summary>
        private static string BuildAnalysisObjectHintText(string toolName)
        {
            var sb = new StringBuilder("analysis objects primary objects primary geometry analysis geometry analysis surfaces analyzed surfaces receivers target geometry result surfaces display results");
            if (HasToolAction(toolName, "add"))
            {
                sb.Append(" add objects generic objects default objects assign include");
            }
            else if (HasToolAction(toolName, "remove"))
            {
                sb.Append(" remove objects clear objects unassign exclude");
            }
            else if (HasToolAction(toolName, "select"))
            {
                sb.Append(" select objects pick objects choose objects");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Serializes the object and parses the result so any schema shape can be walked as JSON.
        /// Exceptions are swallowed, and any text appended before the failure stays in the builder.
        /// </summary>
        private static void AppendParameterText(StringBuilder sb, object parameters)
        {
            try
            {
                using var document = JsonDocument.Parse(JsonSerializer.Serialize(parameters));
                AppendJsonText(sb, document.RootElement);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the whole JSON tree, appending each property name split into words twice and each
        /// string value once; numbers, booleans and nulls add nothing. {"gridSize":"m"} gives "
        /// grid size grid size m".
        /// </summary>
        private static void AppendJsonText(StringBuilder sb, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        AppendWeighted(sb, SplitIdentifier(property.Name), 2);
                        AppendJsonText(sb, property.Value);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        AppendJsonText(sb, item);
                    }
                    break;
                case JsonValueKind.String:
                    AppendWeighted(sb, element.GetString() ?? string.Empty, 1);
                    break;
            }
        }

        /// <summary>
        /// Lazily yields lowercase tokens split on every character that is not a letter or digit;
        /// single-character tokens are dropped. "Sun-Hours, a" yields "sun" and "hours".
        /// </summary>
        private static IEnumerable<string> Tokenize(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            var buffer = new StringBuilder(text.Length);
            var lower = text.ToLowerInvariant();
            for (var i = 0; i < lower.Length; i++)
            {
                var c = lower[i];
                // Mapping each non-alphanumeric character to a space keeps token boundaries at
                // punctuation and underscores.
                buffer.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }

            var parts = buffer.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var part in parts)
            {
                if (part.Length > 1)
                {
                    yield return part;
                }
            }
        }

        /// <summary>
        /// Does nothing for blank text or a weight of zero or less; otherwise appends " text"
        /// weight times, so AppendWeighted(sb, "wind", 3) adds " wind wind wind".
        /// </summary>
        private static void AppendWeighted(StringBuilder sb, string? text, int weight)
        {
            if (string.IsNullOrWhiteSpace(text) || weight <= 0)
            {
                return;
            }

            // Field weights are emulated by repeating terms inside field values.
            for (var i = 0; i < weight; i++)
            {
                sb.Append(' ').Append(text);
            }
        }

        /// <summary>
        /// Lowercases an identifier and inserts spaces at '_', '-', '.', ':' and at lower-to-upper
        /// transitions; other non-alphanumeric characters are dropped without a space.
        /// "getUTCIValue" becomes "get utcivalue", since upper-to-upper letters do not split.
        /// </summary>
        private static string SplitIdentifier(string? identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(identifier.Length * 2);
            var previous = '\0';
            foreach (var current in identifier)
            {
                // The separator character itself is not letter-or-digit, so only the space
                // survives.
                if (current == '_' || current == '-' || current == '.' || current == ':' ||
                    (char.IsUpper(current) && previous != '\0' && char.IsLower(previous)))
                {
                    sb.Append(' ');
                }

                if (char.IsLetterOrDigit(current))
                {
                    sb.Append(char.ToLowerInvariant(current));
                }

                previous = current;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes all spaces from the split form, so "Wind_Set-Domain" and "wind set domain" both
        /// become "windsetdomain". Blank input gives an empty string.
        /// </summary>
        private static string NormalizeExactName(string? value)
        {
            return (SplitIdentifier(value)).Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Levenshtein distance with early exit; returns -1 when the distance exceeds maxDistance.
        /// Keeping only two rows uses memory proportional to the right-hand string.
        /// </summary>
        private static int BoundedEditDistance(string left, string right, int maxDistance)
        {
            // A length gap alone needs that many insertions, so a gap larger than the bound can
            // never qualify.
            if (Math.Abs(left.Length - right.Length) > maxDistance)
            {
                return -1;
            }

            Span<int> previous = stackalloc int[right.Length + 1];
            Span<int> current = stackalloc int[right.Length + 1];
            for (var j = 0; j <= right.Length; j++)
            {
                previous[j] = j;
            }

            for (var i = 1; i <= left.Length; i++)
            {
                current[0] = i;
                var rowMin = current[0];
                for (var j = 1; j <= right.Length; j++)
                {
                    var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    // Minimum of insertion, deletion and substitution (free when the characters
                    // match). For "colr" against "color", the final cell is 1.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    rowMin = Math.Min(rowMin, current[j]);
                }

                // Row minimums never decrease from row to row, so once every cell exceeds the
                // bound the final distance must too.
                if (rowMin > maxDistance)
                {
                    return -1;
                }

                var swap = previous;
                previous = current;
                current = swap;
            }

            // After the last swap, previous holds the final row; its last cell is the full
            // distance.
            var distance = previous[right.Length];
            return distance <= maxDistance ? distance : -1;
        }
    }
}
