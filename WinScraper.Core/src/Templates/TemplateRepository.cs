using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WinScraper.Core.Localization;
using WinScraper.Core.Models;
using WinScraper.Core.Utils;

namespace WinScraper.Core.Templates
{
    /// <summary>
    /// Owns the site templates loaded from disk.
    ///
    /// Built-in templates live in <see cref="AppPaths.BuiltInTemplatesFolder"/>
    /// and are never written by the repository.
    /// User templates live in <see cref="AppPaths.UserTemplatesFolder"/>; the
    /// repository creates, overwrites and deletes that folder's files.
    /// </summary>
    public sealed class TemplateRepository
    {
        /// <summary>
        /// First identifier handed to a newly created user template.
        ///
        /// Ids below this value belong to the shipped catalogue.
        /// </summary>
        public const int FirstUserTemplateId = 9000;

        /// <summary>
        /// User files are named "bot-" plus the invariant-culture id plus ".json", so id 9003 is
        /// stored as bot-9003.json.
        /// </summary>
        private const string UserFilePrefix = "bot-";
        private const string UserFileExtension = ".json";

        /// <summary>
        /// The first read of Instance creates the shared repository and loads both folders before
        /// returning it; constructing one directly yields an empty catalogue until Load is called.
        /// </summary>
        private static readonly Lazy<TemplateRepository> InstanceLazy =
            new Lazy<TemplateRepository>(CreateLoaded);

        /// <summary>
        /// Guards only the swap and read of the snapshot fields, so readers never wait behind disk
        /// work.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Serializes saves, deletes and imports so two writers cannot pick the same next id or
        /// interleave file writes with snapshot updates.
        /// </summary>
        private readonly object _writeGate = new object();

        /// <summary>
        /// Snapshot of the loaded templates.
        ///
        /// Replaced wholesale, never mutated, so a caller holding onto an older
        /// list keeps a coherent view while a write rebuilds the catalogue.
        /// </summary>
        private IReadOnlyList<SiteTemplate> _templates = Array.Empty<SiteTemplate>();

        /// <summary>
        /// Replaced together with _templates under _gate, so the errors always belong to the same
        /// load as the catalogue.
        /// </summary>
        private IReadOnlyList<string> _loadErrors = Array.Empty<string>();

        /// <summary>
        /// Ids already handed out, so two blanks or copies created before either is saved never
        /// share an id.
        /// </summary>
        private readonly HashSet<int> _issuedIds = new HashSet<int>();

        public TemplateRepository()
        {
        }

        public static TemplateRepository Instance => InstanceLazy.Value;

        /// <summary>Every loaded template, built-in and user, in display order.</summary>
        public IReadOnlyList<SiteTemplate> Templates
        {
            get { lock (_gate) { return _templates; } }
        }

        /// <summary>Files that could not be read, translated for display.</summary>
        public IReadOnlyList<string> LoadErrors
        {
            get { lock (_gate) { return _loadErrors; } }
        }

        /// <summary>Just the templates that live in the user's folder.</summary>
        public IReadOnlyList<SiteTemplate> UserTemplates =>
            Templates.Where(t => t.IsUserDefined).ToList();

        /// <summary>Just the templates shipped with the application.</summary>
        public IReadOnlyList<SiteTemplate> BuiltInTemplates =>
            Templates.Where(t => !t.IsUserDefined).ToList();

        /// <summary>
        /// Categories that at least one loaded template uses, so the UI shows
        /// no empty sections.
        /// </summary>
        public IReadOnlyList<TemplateCategory> UsedCategories =>
            Templates
                .Select(t => t.Category)
                .Distinct()
                .OrderBy(c => (int)c)
                .ToList();

        /// <summary>
        /// Loads both folders, replacing anything previously loaded.
        ///
        /// A user template with the same id as a built-in wins.
        /// </summary>
        public void Load()
        {
            Load(AppPaths.BuiltInTemplatesFolder, AppPaths.UserTemplatesFolder);
        }

        public void Load(string builtInFolder, string userFolder)
        {
            List<string> errors = new List<string>();
            // Keyed by id, so a later template with an id already seen replaces the earlier one;
            // this is how a user file overrides a built-in.
            Dictionary<int, SiteTemplate> byId = new Dictionary<int, SiteTemplate>();
            // Templates with id zero or below cannot collide by id, so all of them are kept.
            List<SiteTemplate> withoutId = new List<SiteTemplate>();

            // The built-in folder must be read first so that user templates, read second,
            // overwrite built-ins with the same id in byId.
            LoadFolder(builtInFolder, false, byId, withoutId, errors);
            LoadFolder(userFolder, true, byId, withoutId, errors);

            // Built from local collections and swapped in under the lock only at the end, so
            // readers see either the old catalogue or the new one, never a half-loaded list.
            List<SiteTemplate> loaded = SortTemplates(byId.Values.Concat(withoutId));

            lock (_gate)
            {
                _templates = loaded;
                _loadErrors = errors;
            }
        }

        /// <summary>Finds a template by id, for resuming a task that names one.</summary>
        public SiteTemplate? GetById(int id)
        {
            return Templates.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// Filters templates by category and by free text.
        ///
        /// <paramref name="category"/> of <c>null</c> means no category filter.
        /// Text search splits the query on whitespace and keeps templates that
        /// contain every term somewhere in their name, description, or field
        /// names, case-insensitively.
        /// </summary>
        public IEnumerable<SiteTemplate> Search(string? text, TemplateCategory? category)
        {
            return Search(text, category, null);
        }

        /// <summary>
        /// Filters templates by category, by free text, and by origin.
        ///
        /// <paramref name="category"/> of <c>null</c> means every category.
        /// <paramref name="userDefinedOnly"/> of <c>null</c> means both origins;
        /// <c>true</c> keeps only the user's templates and <c>false</c> only the
        /// built-in ones.
        /// </summary>
        public IEnumerable<SiteTemplate> Search(string? text, TemplateCategory? category, bool? userDefinedOnly)
        {
            // Templates is a snapshot, so the whole filter chain runs against one consistent list
            // even if a save replaces the catalogue meanwhile.
            IEnumerable<SiteTemplate> result = Templates;

            if (category is TemplateCategory wanted)
            {
                result = result.Where(t => t.Category == wanted);
            }

            if (userDefinedOnly is bool wantUser)
            {
                result = result.Where(t => t.IsUserDefined == wantUser);
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                // An empty separator array splits on any whitespace, and RemoveEmptyEntries drops
                // runs of spaces; "  shop  price " gives two terms, "shop" and "price".
                string[] terms = text.Split(
                    Array.Empty<char>(),
                    StringSplitOptions.RemoveEmptyEntries);

                if (terms.Length > 0)
                {
                    result = result.Where(t => MatchesAllTerms(t, terms));
                }
            }

            // Materialized here so callers iterate a fixed result rather than re-running the
            // filters against a later snapshot.
            return result.ToList();
        }

        /// <summary>
        /// Identifier a newly created user template will receive.
        ///
        /// The lowest id from <see cref="FirstUserTemplateId"/> upwards that no
        /// loaded template uses, no file in the user folder is named after and
        /// no earlier call has handed out.
        /// </summary>
        public int NextUserTemplateId()
        {
            HashSet<int> used = new HashSet<int>();

            foreach (SiteTemplate template in Templates)
            {
                // Built-in ids below the threshold can never be a candidate, so only ids at or
                // above it need to be tracked.
                if (template.Id >= FirstUserTemplateId)
                {
                    used.Add(template.Id);
                }
            }

            // If the folder path cannot be resolved, the file check is skipped and only loaded ids
            // are avoided.
            string? userFolder = SafeUserFolder();
            int candidate = FirstUserTemplateId;

            // Files are checked too, so a user file that failed to load still keeps its id
            // reserved. With 9000 and 9001 taken and bot-9002.json on disk, the result is 9003.
            lock (_writeGate)
            {
                while (used.Contains(candidate) || _issuedIds.Contains(candidate) || UserFileExists(userFolder, candidate))
                {
                    candidate++;
                }

                _issuedIds.Add(candidate);
            }

            return candidate;
        }

        /// <summary>
        /// A blank user template ready to be filled in by the builder.
        ///
        /// It is deliberately not written to disk: a template should not appear
        /// in the user's folder until there is something worth keeping, and it
        /// already carries its <see cref="SiteTemplate.Id"/> and display name.
        /// </summary>
        public SiteTemplate CreateBlank()
        {
            // Falls back to "New bot" when the localization key has no translation.
            string baseName = Label("custom.new", "New bot");

            return new SiteTemplate
            {
                Id = NextUserTemplateId(),
                Name = baseName,
                ShortName = baseName,
                Category = TemplateCategory.Other,
                MaxRowLimit = 1000,
                HasLimit = true,
                IsUserDefined = true,
                Extraction =
                {
                    // One column, so Preview shows something from the start
                    // instead of an empty table the user has to look at.
                    Fields = { new FieldDefinition { Value = FieldValueKind.Text } }
                }
            };
        }

        /// <summary>
        /// A user copy of an existing template, under a fresh id.
        ///
        /// The copy is always user-defined so Save can never quietly overwrite
        /// the original.
        /// </summary>
        public SiteTemplate Duplicate(SiteTemplate source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Round-trips through JSON rather than copying member by member, so
            // a field added to SiteTemplate later is duplicated without changes
            // having to be made here.
            SiteTemplate copy = DeepCopy(source);
            // The fresh id and cleared SourcePath keep the copy from superseding the source in
            // Publish or being saved over the source's file.
            copy.Id = NextUserTemplateId();
            copy.IsUserDefined = true;
            copy.SourcePath = null;

            return copy;
        }

        /// <summary>
        /// Writes a user template to the user folder and makes it visible in
        /// this process immediately.
        /// </summary>
        /// <returns>The file the template was written to.</returns>
        public string SaveUserTemplate(SiteTemplate template)
        {
            if (template is null)
            {
                throw new ArgumentNullException(nameof(template));
            }

            lock (_writeGate)
            {
                // Templates without an id get one here, which is how imports, whose ids are reset
                // to zero, receive fresh ids.
                if (template.Id <= 0)
                {
                    template.Id = NextUserTemplateId();
                }

                // The file name follows the id, so changing a template's id moves it to a new
                // file; the old one is removed below.
                string destination = Path.Combine(
                    AppPaths.UserTemplatesFolder,
                    UserFileName(template.Id));

                // Captured before SourcePath is overwritten, so the old file can still be found
                // after the write.
                string? previousPath = template.SourcePath;

                // The new file is written before the old one is deleted, so a failed write leaves
                // the previous file in place.
                Json.WriteFile(destination, template, true);

                template.IsUserDefined = true;

                DeleteRenamedFile(previousPath, destination);

                // Publish follows the disk write, so the in-memory catalogue never shows a
                // template whose file does not exist. SourcePath still names the file the
                // template was read from, so an edited copy whose id changed supersedes its entry.
                Publish(template);
                template.SourcePath = destination;

                return destination;
            }
        }

        /// <summary>
        /// Removes a user template and its file.
        ///
        /// Built-in templates are refused, because deleting the shipped copy
        /// would only bring it back on the next launch.
        /// </summary>
        /// <returns><c>true</c> if the template was a user template and has been removed.</returns>
        public bool DeleteUserTemplate(SiteTemplate template)
        {
            // Null and built-in templates are rejected without error and report false.
            if (template is null || !template.IsUserDefined)
            {
                return false;
            }

            lock (_writeGate)
            {
                string? path = template.SourcePath;

                // Only touch files that are actually inside the user folder: a
                // stale SourcePath pointing elsewhere must not delete user data.
                if (!string.IsNullOrWhiteSpace(path) &&
                    IsInsideUserFolder(path) &&
                    File.Exists(path))
                {
                    File.Delete(path);
                }

                // Removed from memory even when no file was deleted, such as for a template that
                // was never saved.
                Withdraw(template);
            }

            return true;
        }

        /// <summary>
        /// Writes a template to an arbitrary path so it can be shared.
        /// </summary>
        /// <returns>The path written to.</returns>
        public string ExportTemplate(SiteTemplate template, string filePath)
        {
            if (template is null)
            {
                throw new ArgumentNullException(nameof(template));
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("A destination path is required.", nameof(filePath));
            }

            // Surrounding whitespace is stripped so a pasted path with trailing spaces still names
            // the intended file.
            string destination = filePath.Trim();

            Json.WriteFile(destination, template, true);

            return destination;
        }

        /// <summary>
        /// Reads one or more templates from a file and installs them as user
        /// templates.
        ///
        /// A file containing a JSON array may hold several templates, so the
        /// result is a list; existing ids are replaced with fresh ones so an
        /// import can never overwrite a template the user already has.
        /// </summary>
        public IReadOnlyList<SiteTemplate> ImportTemplates(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("A source path is required.", nameof(filePath));
            }

            List<SiteTemplate> read = ReadFile(filePath.Trim());
            List<SiteTemplate> installed = new List<SiteTemplate>(read.Count);

            // Held across the loop, and re-entered by SaveUserTemplate on the same thread, so the
            // ids given to imported templates cannot interleave with another writer's.
            lock (_writeGate)
            {
                foreach (SiteTemplate template in read)
                {
                    // A zero id makes SaveUserTemplate allocate the next free id; clearing
                    // SourcePath keeps the import file outside the user folder from being treated
                    // as a renamed file.
                    template.Id = 0;
                    template.IsUserDefined = true;
                    template.SourcePath = null;

                    SaveUserTemplate(template);
                    installed.Add(template);
                }
            }

            return installed;
        }

        private static TemplateRepository CreateLoaded()
        {
            TemplateRepository repository = new TemplateRepository();
            repository.Load();

            return repository;
        }

        /// <summary>
        /// Orders templates the way the catalogue shows them: by category in
        /// its declared order, then alphabetically.
        ///
        /// Category order comes from the enum rather than from sorting the
        /// names, so adding a category later does not shuffle the others.
        /// </summary>
        private static List<SiteTemplate> SortTemplates(IEnumerable<SiteTemplate> templates)
        {
            // Ties on short name keep their incoming order, because OrderBy and ThenBy are stable
            // sorts.
            return templates
                .OrderBy(t => (int)t.Category)
                .ThenBy(t => t.ShortName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Makes a template visible in this process, replacing an older copy
        /// or adding it when it is brand new.
        /// </summary>
        private void Publish(SiteTemplate template)
        {
            lock (_gate)
            {
                // A new list is always built instead of editing the current one, so snapshots
                // already handed out stay unchanged.
                List<SiteTemplate> next =
                    new List<SiteTemplate>(_templates.Count + 1);

                foreach (SiteTemplate existing in _templates)
                {
                    if (!Supersedes(template, existing))
                    {
                        next.Add(existing);
                    }
                }

                // Added after the filter, so a template that supersedes itself by reference is not
                // listed twice.
                next.Add(template);
                _templates = SortTemplates(next);
            }
        }

        private void Withdraw(SiteTemplate template)
        {
            lock (_gate)
            {
                List<SiteTemplate> next =
                    new List<SiteTemplate>(_templates.Count);

                foreach (SiteTemplate existing in _templates)
                {
                    if (!Supersedes(template, existing))
                    {
                        next.Add(existing);
                    }
                }

                _templates = next;
            }
        }

        /// <summary>
        /// Whether <paramref name="existing"/> is the same template that
        /// <paramref name="template"/> replaces, matching by object first.
        ///
        /// SourcePath comparison covers the case where the id changed, since
        /// the file is what identifies a user template on disk.
        /// </summary>
        private static bool Supersedes(SiteTemplate template, SiteTemplate existing)
        {
            if (ReferenceEquals(template, existing))
            {
                return true;
            }

            // Ids of zero or below are ignored because several unsaved templates can share them.
            if (template.Id > 0 && existing.Id == template.Id)
            {
                return true;
            }

            // Two templates that both lack a SourcePath never match here.
            return !string.IsNullOrEmpty(template.SourcePath) &&
                   string.Equals(
                       existing.SourcePath,
                       template.SourcePath,
                       StringComparison.OrdinalIgnoreCase);
        }

        private static SiteTemplate DeepCopy(SiteTemplate source)
        {
            // Repair runs on the copy because the serializer can leave members null, just as when
            // a file is read.
            SiteTemplate? copy = Json.Deserialize<SiteTemplate>(Json.Serialize(source, true));

            if (copy is null)
            {
                throw new InvalidOperationException("The template could not be copied.");
            }

            Repair(copy);
            return copy;
        }

        private static string UserFileName(int id)
        {
            return UserFilePrefix + id.ToString(CultureInfo.InvariantCulture) + UserFileExtension;
        }

        private static bool UserFileExists(string? userFolder, int id)
        {
            if (string.IsNullOrEmpty(userFolder))
            {
                return false;
            }

            try
            {
                // An unreadable path counts as free, so id allocation keeps going instead of
                // failing.
                return File.Exists(Path.Combine(userFolder, UserFileName(id)));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string? SafeUserFolder()
        {
            try
            {
                return AppPaths.UserTemplatesFolder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsInsideUserFolder(string path)
        {
            try
            {
                // Trailing separators are trimmed on both sides so "…\bots\" and "…\bots" compare
                // equal.
                string root = Path.GetFullPath(AppPaths.UserTemplatesFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                string? folder = Path.GetDirectoryName(Path.GetFullPath(path));

                if (string.IsNullOrEmpty(folder))
                {
                    return false;
                }

                folder = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Only files directly in the user folder match; a path in a subfolder is treated
                // as outside.
                return string.Equals(folder, root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the file a template used to live in when a save has renamed
        /// it, so id changes do not strand an orphaned copy on disk.
        ///
        /// Only called after the replacement file exists, and only when the old
        /// path is inside the user folder.
        /// </summary>
        private static void DeleteRenamedFile(string? previousPath, string newPath)
        {
            if (string.IsNullOrWhiteSpace(previousPath))
            {
                return;
            }

            // Saving a template under an unchanged id writes the same file, which must not then be
            // deleted.
            if (string.Equals(previousPath, newPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!IsInsideUserFolder(previousPath))
            {
                return;
            }

            try
            {
                if (File.Exists(previousPath))
                {
                    File.Delete(previousPath);
                }
            }
            catch (Exception)
            {
                // Leaving the old file behind is preferable to failing a save
                // whose new file has already been written.
            }
        }

        private static string Label(string key, string fallback)
        {
            string text = Loc.T(key);

            // Loc.T is taken to return the key itself when no translation exists, in which case
            // the fallback is used.
            return string.Equals(text, key, StringComparison.Ordinal) ? fallback : text;
        }

        private static bool MatchesAllTerms(SiteTemplate template, string[] terms)
        {
            string haystack = BuildHaystack(template);

            foreach (string term in terms)
            {
                // OrdinalIgnoreCase gives a culture-independent match, so "SHOP" finds "shop" in
                // any UI language.
                if (haystack.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static string BuildHaystack(SiteTemplate template)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // Newlines between parts keep a term from matching across the end of one field and the
            // start of the next.
            builder
                .Append(template.ShortName).Append('\n')
                .Append(template.Name).Append('\n')
                .Append(template.Description).Append('\n');

            foreach (FieldDefinition field in template.Extraction.Fields)
            {
                builder.Append(field.Name).Append('\n');
            }

            return builder.ToString();
        }

        private void LoadFolder(
            string folder,
            bool isUserFolder,
            Dictionary<int, SiteTemplate> byId,
            List<SiteTemplate> withoutId,
            List<string> errors)
        {
            // A missing folder is normal, for example before the user has saved anything, and is
            // not reported as an error.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return;
            }

            string[] files;

            try
            {
                files = Directory.GetFiles(folder, "*.json");
            }
            catch (Exception exception)
            {
                errors.Add(DescribeFailure(folder, exception.Message));
                return;
            }

            // Directory enumeration order is not specified and is not the same
            // on every filesystem, so the list is sorted to keep the catalogue
            // and any "last load wins" decision reproducible.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (string file in files)
            {
                try
                {
                    foreach (SiteTemplate template in ReadFile(file))
                    {
                        // Origin is decided by folder, not by the file, so a file cannot claim to
                        // be built-in.
                        template.IsUserDefined = isUserFolder;
                        template.SourcePath = file;

                        if (template.Id > 0)
                        {
                            byId[template.Id] = template;
                        }
                        else
                        {
                            withoutId.Add(template);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failing file is skipped and reported, and the rest of the folder still
                    // loads.
                    errors.Add(DescribeFailure(file, exception.Message));
                }
            }
        }

        /// <summary>
        /// Reads a template file and returns every template it holds.
        ///
        /// A file is either one template or a JSON array of templates; any
        /// other shape is reported rather than silently producing an empty
        /// catalogue.
        /// </summary>
        private static List<SiteTemplate> ReadFile(string path)
        {
            // Empty or whitespace-only files hold no templates and are not an error.
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            List<SiteTemplate> result = new List<SiteTemplate>();

            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            char first = FirstMeaningfulChar(json);

            if (first == '[')
            {
                List<SiteTemplate>? list = Json.Deserialize<List<SiteTemplate>>(json);

                if (list is not null)
                {
                    // Null array entries are dropped, so Repair and callers never receive a null
                    // template.
                    result.AddRange(list.Where(t => t is not null));
                }
            }
            else if (first == '{')
            {
                SiteTemplate? template = Json.Deserialize<SiteTemplate>(json);

                if (template is not null)
                {
                    result.Add(template);
                }
            }
            else
            {
                // A file that is all comments also lands here, because the scan then returns '\0'.
                throw new InvalidDataException(
                    "The file does not contain a JSON object or array.");
            }

            foreach (SiteTemplate template in result)
            {
                Repair(template);
            }

            return result;
        }

        /// <summary>
        /// The first character that is not whitespace or part of a comment,
        /// so detection still works for files that open with either.
        /// </summary>
        private static char FirstMeaningfulChar(string json)
        {
            int index = 0;

            while (index < json.Length)
            {
                char current = json[index];

                // A byte-order mark left at the start of the text is skipped like whitespace.
                if (char.IsWhiteSpace(current) || current == '\uFEFF')
                {
                    index++;
                    continue;
                }

                if (current == '/' && index + 1 < json.Length)
                {
                    if (json[index + 1] == '/')
                    {
                        // A line comment with no newline after it runs to the end of the file,
                        // leaving no content.
                        int newline = json.IndexOf('\n', index);

                        if (newline < 0)
                        {
                            return '\0';
                        }

                        index = newline + 1;
                        continue;
                    }

                    if (json[index + 1] == '*')
                    {
                        int close = json.IndexOf("*/", index + 2, StringComparison.Ordinal);

                        if (close < 0)
                        {
                            return '\0';
                        }

                        index = close + 2;
                        continue;
                    }
                }

                return current;
            }

            return '\0';
        }

        /// <summary>
        /// Fills in anything absent after deserialization.
        ///
        /// The serializer leaves a member null when the file omitted it, and the
        /// rest of the code reads these members without null checks, so every
        /// collection and nested definition is given a default here. This also
        /// means the builder can edit a template without first guarding each
        /// collection.
        /// </summary>
        private static void Repair(SiteTemplate template)
        {
            template.ShortName ??= string.Empty;
            template.Name ??= string.Empty;
            template.Description ??= string.Empty;
            template.SampleUrl ??= string.Empty;
            template.UrlCheck ??= string.Empty;
            template.Inputs ??= new List<TemplateInput>();
            template.Extraction ??= new ExtractionDefinition();

            // Each name fills in for the other when empty; if both are empty, both stay empty.
            if (template.ShortName.Length == 0)
            {
                template.ShortName = template.Name;
            }

            if (template.Name.Length == 0)
            {
                template.Name = template.ShortName;
            }

            foreach (TemplateInput input in template.Inputs)
            {
                input.Choices ??= new List<string>();
            }

            // Login is optional and stays null when absent; only its steps are defaulted.
            if (template.Login is LoginDefinition login)
            {
                login.Steps ??= new List<PageActionDefinition>();
            }

            ExtractionDefinition extraction = template.Extraction;

            extraction.RowSelector ??= string.Empty;
            extraction.ExcludeRowSelectors ??= new List<string>();
            extraction.Fields ??= new List<FieldDefinition>();
            extraction.PreActions ??= new List<PageActionDefinition>();
            extraction.PerPageActions ??= new List<PageActionDefinition>();
            extraction.Pagination ??= new PaginationDefinition();

            foreach (FieldDefinition field in extraction.Fields)
            {
                RepairField(field);
            }
        }

        private static void RepairField(FieldDefinition field)
        {
            field.Name ??= string.Empty;
            field.FallbackSelectors ??= new List<string>();
            field.Children ??= new List<FieldDefinition>();

            // Recursion reaches nested children at any depth.
            foreach (FieldDefinition child in field.Children)
            {
                RepairField(child);
            }
        }

        private static string DescribeFailure(string path, string message)
        {
            string fileName = Path.GetFileName(path);

            if (string.IsNullOrEmpty(fileName))
            {
                fileName = path;
            }

            string text = Loc.T("error.templateLoad", fileName, message);

            // Uses an English message when the key has no translation, with the same file name and
            // error text.
            return string.Equals(text, "error.templateLoad", StringComparison.Ordinal)
                ? "Template file '" + fileName + "' could not be loaded: " + message
                : text;
        }
    }
}
