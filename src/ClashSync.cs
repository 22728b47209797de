/*
 * Applies set and clash-test definitions, received as tab-separated text, to the active Navisworks
 * document and returns a JSON plan of what differs or was changed. Parse turns the text into a
 * Payload of SetSpec and TestSpec rows, and Run drives everything else from it. Each set's
 * conditions are expanded through Alternatives, Expand and BuildSearch into a Search, which is
 * compared with the selection set under the LanmeTo folder whose name starts with the set key.
 * Each test is then built from its two sets and compared with the existing clash test that carries
 * the same BT key. Sets are handled before tests because tests look their sets up in that folder,
 * and nothing is written unless apply is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop;

namespace LanmeTo.Navisworks
{
  // ClashSync: LanmeTo'den gelen küme ve test tanımlarını Navisworks'e uygular.
  //
  // Kümeler, arama ölçütlü seçim kümeleri olarak LanmeTo klasörüne yazılır;
  // testler Clash Detective'e eklenir ya da güncellenir. Run her durumda bir
  // plan (JSON) döner; apply=false iken hiçbir şey değiştirilmez.
  internal static class ClashSync
  {
    /// <summary>
    /// Saved sets are looked up under a folder with this display name, and BuildSearch uses the
    /// same string as the property category of its no-condition fallback.
    /// </summary>
    public const string FolderName = "LanmeTo";
    /// <summary>
    /// Parse rejects data whose first line, after trimming, is not exactly this text.
    /// </summary>
    private const string Header = "LANMETO-CLASH 1";
    /// <summary>
    /// Resolved by reflection and null when VariantData has no public FromInt64 taking a long; the
    /// cid case then offers only the Int32 comparison.
    /// </summary>
    private static readonly MethodInfo FromInt64 = typeof(VariantData).GetMethod(
      "FromInt64", new Type[] { typeof(long) });

    /// <summary>
    /// One property test of a set: Key is a short code that Alternatives maps to Navisworks
    /// properties, and Contains picks a case-insensitive substring match over an equality test.
    /// </summary>
    internal sealed class Cond
    {
      public string Key = "", Value = "";
      public bool Contains;
    }

    /// <summary>
    /// Key identifies the saved set through the prefix of its display name (see IsSet); Name is the
    /// full display name written to the document.
    /// </summary>
    internal sealed class SetSpec
    {
      public string Key = "", Name = "";
      public List<string> Scope;               // null = tüm açık modeller
      /// <summary>
      /// The inner lists are AND groups, and BuildSearch joins the groups with StartGroup so that
      /// any one of them can match.
      /// </summary>
      public List<List<Cond>> Groups = new List<List<Cond>>();
    }

    /// <summary>
    /// Kind is mapped by TypeOf, A and B are set keys, and Rules holds ignore-rule keys from
    /// RuleOrder.
    /// </summary>
    internal sealed class TestSpec
    {
      public string Key = "", Name = "", Kind = "hard", A = "", B = "";
      public double ToleranceMm;
      public HashSet<string> Rules = new HashSet<string>();
    }

    internal sealed class Payload
    {
      public List<SetSpec> Sets = new List<SetSpec>();
      public List<TestSpec> Tests = new List<TestSpec>();
      /// <summary>
      /// Names of S rows dropped for an empty or repeated key, reported back as ignoredSets.
      /// </summary>
      public List<string> Ignored = new List<string>();
    }

    /// <summary>
    /// Rows after the header are tab-separated; S rows carry key, name, scope and conditions, T
    /// rows carry key, name, kind, tolerance, A, B and rules, and all other rows are skipped.
    /// </summary>
    public static Payload Parse(string data)
    {
      var lines = data.Replace("\r", "").Split('\n');
      if (lines.Length == 0 || lines[0].Trim() != Header)
        throw new InvalidOperationException("Tanınmayan veri / unrecognised data: " + (lines.Length > 0 ? lines[0] : ""));
      var p = new Payload();
      foreach (var raw in lines.Skip(1))
      {
        if (raw.Length == 0) continue;
        var row = raw.Split('\t');
        if (row[0] == "S" && row.Length >= 5)
        {
          var key = row[1].Trim();
          // Keys are compared without regard to case, so "s1" after "S1" is dropped and only its
          // name is kept in Ignored.
          if (key.Length == 0 || p.Sets.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
          {
            p.Ignored.Add(row[2]);
            continue;
          }
          var set = new SetSpec { Key = key, Name = row[2] };
          // A scope of "*" gives null (all open models); otherwise "Arch | MEP" becomes ["Arch",
          // "MEP"] with blank entries removed.
          set.Scope = row[3] == "*" ? null : row[3].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).ToList();
          foreach (var g in row[4].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
          {
            var conds = new List<Cond>();
            foreach (var c in g.Split('&'))
            {
              // "cat=Walls&fam~Basic%20Wall" gives an equality on cat and a contains test on fam
              // with value "Basic Wall"; a part without an operator, or one that starts with it,
              // is dropped, and a group left empty is not added.
              int i = c.IndexOfAny(new char[] { '=', '~' });
              if (i <= 0) continue;
              conds.Add(new Cond { Key = c.Substring(0, i), Contains = c[i] == '~', Value = Uri.UnescapeDataString(c.Substring(i + 1)) });
            }
            if (conds.Count > 0) set.Groups.Add(conds);
          }
          p.Sets.Add(set);
        }
        else if (row[0] == "T" && row.Length >= 8 && TestKeyOf(row[1].Trim() + " ") == row[1].Trim())
        {
          // The key check passes only for "BT" followed by digits and nothing else: "BT7" gives
          // "BT7 ", whose key is "BT7", while "BT7a" yields null and the row is skipped.
          double tol;
          // When the text does not parse, TryParse leaves tol at 0.
          double.TryParse(row[4], NumberStyles.Float, CultureInfo.InvariantCulture, out tol);
          p.Tests.Add(new TestSpec
          {
            Key = row[1].Trim(), Name = row[2], Kind = row[3], ToleranceMm = tol,
            A = row[5], B = row[6],
            Rules = new HashSet<string>(row[7].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
          });
        }
      }
      return p;
    }

    // ── Search ölçütleri ──────────────────────────────────────────────────────

    private static SearchCondition Prop(string category, string property)
    {
      // Category and property are Navisworks internal names, so the match does not depend on the
      // display language.
      return SearchCondition.HasPropertyByName(category, property);
    }

    private static SearchCondition Text(SearchCondition c, Cond cond)
    {
      // Equality is tested against a display-string VariantData, so it is matched only where the
      // stored value compares equal to that form.
      return cond.Contains
        ? c.DisplayStringContains(cond.Value).IgnoreStringValueCase()
        : c.EqualValue(VariantData.FromDisplayString(cond.Value));
    }

    // Bir ölçüt için seçenekler; herhangi biri eşleşirse ölçüt sağlanır.
    private static List<SearchCondition> Alternatives(Cond c)
    {
      var alts = new List<SearchCondition>();
      // An unknown key, or a cid that is not an integer, leaves the list empty, and Expand then
      // drops the whole group.
      switch (c.Key)
      {
        case "cid":
          long id;
          if (!long.TryParse(c.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) break;
          // int aralığındaki kimlik Int32 olarak da denenir; FromInt64 varsa
          // ayrıca Int64 olarak.
          if (id >= int.MinValue && id <= int.MaxValue)
            alts.Add(Prop("LcRevitData_Element", "LcRevitPropertyElementCategoryId")
                .EqualValue(VariantData.FromInt32((int)id)));
          if (FromInt64 != null)
            alts.Add(Prop("LcRevitData_Element", "LcRevitPropertyElementCategoryId")
                .EqualValue((VariantData)FromInt64.Invoke(null, new object[] { id })));
          break;
        case "cat": alts.Add(Text(Prop("LcRevitData_Element", "LcRevitPropertyElementCategory"), c)); break;
        case "ifc":
          alts.Add(Text(Prop("LcRevitData_Element", "lcldrevit_parameter_IfcClass_PG_IFC"), c));
          alts.Add(Text(Prop("lcatfconsumer_Element_tab", "lcatfconsumer_parameter_IfcClass"), c));
          break;
        case "fam": alts.Add(Text(Prop("LcRevitData_Element", "LcRevitPropertyElementFamily"), c)); break;
        case "typ": alts.Add(Text(Prop("LcRevitData_Element", "LcRevitPropertyElementType"), c)); break;
        case "nam": alts.Add(Text(Prop("LcOaNode", "LcOaSceneBaseUserName"), c)); break;
        case "src": alts.Add(Text(Prop("LcOaNode", "LcOaNodeSourceFile"), c)); break;
      }
      return alts;
    }

    // Bir grup (AND) alternatifli ölçütlerden SearchCondition listelerine açılır.
    private static IEnumerable<List<SearchCondition>> Expand(List<Cond> group)
    {
      // Builds the cartesian product of the alternatives: [ifc=IfcWall, cat=Walls] gives ifc two
      // options and cat one, so two condition lists of length two come out.
      IEnumerable<List<SearchCondition>> acc = new[] { new List<SearchCondition>() };
      foreach (var c in group)
      {
        var alts = Alternatives(c);
        // One condition with no alternative can never be met, so the group contributes no lists at
        // all.
        if (alts.Count == 0) return new List<List<SearchCondition>>();
        acc = acc.SelectMany(prefix => alts.Select(a => new List<SearchCondition>(prefix) { a })).ToList();
      }
      return acc;
    }

    // Modelin adı: dosya adı (yoksa kaynak dosya adı), uzantısız.
    public static string ModelName(Model m)
    {
      // FileName takes precedence; when it is empty, the source file name is used.
      var file = !string.IsNullOrEmpty(m.FileName) ? m.FileName : m.SourceFileName;
      try { return Path.GetFileNameWithoutExtension(file ?? ""); }
      catch (ArgumentException) { return file ?? ""; }
    }

    private static List<Model> FindModels(Document doc, string name)
    {
      // A name can match several models, through either the model name or the base name of its
      // source file, compared without regard to case, and every match is returned.
      var found = new List<Model>();
      foreach (Model m in doc.Models)
      {
        string src;
        try { src = Path.GetFileNameWithoutExtension(m.SourceFileName ?? ""); }
        catch (ArgumentException) { src = m.SourceFileName ?? ""; }
        if (string.Equals(ModelName(m), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(src, name, StringComparison.OrdinalIgnoreCase))
          found.Add(m);
      }
      return found;
    }

    /// <summary>
    /// Adds scope names that match no model to missing and reports in scopeCount how many roots
    /// were searched.
    /// </summary>
    public static Search BuildSearch(Document doc, SetSpec spec, List<string> missing, out int scopeCount)
    {
      var search = new Search();
      // A null scope searches everything, and scopeCount is the number of models in the document.
      if (spec.Scope == null)
      {
        search.Selection.SelectAll();
        scopeCount = doc.Models.Count;
      }
      else
      {
        var roots = new ModelItemCollection();
        foreach (var name in spec.Scope)
        {
          var found = FindModels(doc, name);
          // A model matched through two scope names is added once, so scopeCount counts distinct
          // root items.
          if (found.Count == 0) missing.Add(name);
          foreach (var m in found)
            if (!roots.Contains(m.RootItem)) roots.Add(m.RootItem);
        }
        search.Selection.CopyFrom(roots);
        scopeCount = roots.Count;
      }
      search.Locations = SearchLocations.DescendantsAndSelf;
      // Once an item matches, its descendants are not searched further, so a matched element is
      // counted without its sub-parts.
      search.PruneBelowMatch = true;
      bool first = true;
      foreach (var group in spec.Groups)
        foreach (var expanded in Expand(group))
        {
          for (int i = 0; i < expanded.Count; i++)
          {
            var sc = expanded[i];
            // Every expanded list after the first begins a new group; the conditions inside a list
            // stay ANDed, and the groups are alternatives to each other.
            if (i == 0 && !first) sc = sc.StartGroup();
            search.SearchConditions.Add(sc);
          }
          first = false;
        }
      // With no usable condition, the search still gets one condition, on a property named none
      // under the folder's category, rather than being left with no conditions.
      if (first)
        search.SearchConditions.Add(Prop(FolderName, "none").EqualValue(VariantData.FromDisplayString("none")));
      return search;
    }

    // ── Selection Tree ────────────────────────────────────────────────────────

    private static IEnumerable<SavedItem> Descendants(GroupItem group)
    {
      // Depth-first and in pre-order: each group is yielded before its own children.
      foreach (SavedItem child in group.Children)
      {
        yield return child;
        var sub = child as GroupItem;
        // Bir testin altına (sonuçlarına) inilmez.
        if (sub != null && !(child is ClashTest))
          foreach (var d in Descendants(sub)) yield return d;
      }
    }

    private static GroupItem FindFolder(Document doc)
    {
      var root = doc.SelectionSets.RootItem;
      // A top-level LanmeTo folder is preferred; otherwise the first one nested anywhere is used.
      var g = root.Children.OfType<GroupItem>().FirstOrDefault(x => x.DisplayName == FolderName);
      return g ?? Descendants(root).OfType<GroupItem>().FirstOrDefault(x => x.DisplayName == FolderName);
    }

    private static GroupItem EnsureFolder(Document doc)
    {
      var existing = FindFolder(doc);
      if (existing != null) return existing;
      // The item inside the document is looked up again after adding, rather than using the local
      // FolderItem, and a failure to find it raises an error.
      doc.SelectionSets.AddCopy(new FolderItem { DisplayName = FolderName });
      return FindFolder(doc) ?? throw new InvalidOperationException("LanmeTo klasörü açılamadı / could not create the LanmeTo folder");
    }

    private static bool IsSet(SavedItem item, string key)
    {
      // For key "S1", "S1 · Walls" and "S1 ·" match, but "S10 · Ducts" does not, because the
      // separator must follow the key directly; the comparison is case-sensitive.
      return key.Length > 0 && !item.IsGroup &&
        (item.DisplayName.StartsWith(key + " · ", StringComparison.Ordinal)
         || string.Equals(item.DisplayName.TrimEnd(), key + " ·", StringComparison.Ordinal));
    }

    private static SavedItem FindSet(GroupItem folder, string key)
    {
      if (folder == null) return null;
      // Subfolders of the folder are searched too, and the first match in depth-first order is
      // returned.
      return Descendants(folder).FirstOrDefault(c => IsSet(c, key));
    }

    // ── Clash Detective ───────────────────────────────────────────────────────

    public static string TestKeyOf(string name)
    {
      // "BT12 Duct vs Beam" gives "BT12" and "BT12" alone also gives "BT12", while "BT", "BTx" and
      // "BT12-a" give null.
      if (name.Length < 3 || !name.StartsWith("BT", StringComparison.Ordinal)) return null;
      int i = 2;
      while (i < name.Length && char.IsDigit(name[i])) i++;
      if (i == 2) return null;
      if (i < name.Length && name[i] != ' ') return null;
      return name.Substring(0, i);
    }

    public static IEnumerable<ClashTest> LanmeToTests(Document doc)
    {
      // Tests are collected from the whole test tree, including folders, and only those whose name
      // yields a key are returned.
      return Descendants(RequireClash(doc).Value.TestsRoot)
        .OfType<ClashTest>()
        .Where(t => TestKeyOf(t.DisplayName) != null);
    }

    public static DocumentClashTests RequireClash(Document doc)
    {
      try
      {
        // Any failure here is logged and turned into one message saying Clash Detective is
        // unavailable.
        return doc.GetClash().TestsData;
      }
      catch (Exception ex)
      {
        Log.Write("GetClash", ex);
        throw new InvalidOperationException("Bu Navisworks'te Clash Detective yok (Manage gerekir) / Clash Detective is not available in this Navisworks (Manage is required)");
      }
    }

    private static ClashTest FindTest(Document doc, string key)
    {
      // Enumerates the tests again on each call, so an object edited earlier in the same run is
      // looked up afresh.
      return LanmeToTests(doc).FirstOrDefault(t => TestKeyOf(t.DisplayName) == key);
    }

    private static ClashTestType TypeOf(string kind)
    {
      // "hard" and any unknown kind both map to Hard.
      switch (kind)
      {
        case "hard-conservative": return ClashTestType.HardConservative;
        case "clearance": return ClashTestType.Clearance;
        case "duplicate": return ClashTestType.Duplicate;
        default: return ClashTestType.Hard;
      }
    }

    // Kural, adındaki bilinen parçaya göre anahtarlanır; hiçbiri tutmazsa ve
    // kural sayısı RuleOrder ile aynıysa sıradaki anahtar alınır.
    private static string RuleKey(Rule r, int index, int count)
    {
      // RuleOrder is checked in array order, so the first substring found wins; "Items in same
      // layer" gives "layer".
      var dn = r.DisplayName ?? "";
      foreach (var entry in RuleOrder)
        if (dn.IndexOf(entry.Value, StringComparison.OrdinalIgnoreCase) >= 0)
          return entry.Key;
      // With exactly six rules and no name match, the rule at index 2 is taken to be "file"; with
      // any other count it stays unkeyed.
      return count == RuleOrder.Length ? RuleOrder[index].Key : null;
    }

    private static bool ApplyRules(ClashTest t, HashSet<string> rules)
    {
      try
      {
        // The test's ignore rules are rebuilt from the base rule set on every build.
        t.IgnoreRules.Clear();
        LcClClashRules.LoadBaseRuleSet(t.IgnoreRules, LcOpState.GetActiveInstance());
      }
      catch (Exception ex)
      {
        Log.Write("LoadBaseRuleSet", ex);
        t.IgnoreRules.Clear();
        // On failure the test is left with no ignore rules, and the false result ends up as
        // rules:false in the plan.
        return false;
      }
      // Keys are computed before any removal so that RuleKey sees the original index and count.
      int n = t.IgnoreRules.Count;
      var keys = new string[n];
      for (int i = 0; i < n; i++) keys[i] = RuleKey(t.IgnoreRules[i], i, n);
      // Removing from the back keeps the indices of the rules not yet visited valid.
      for (int i = n - 1; i >= 0; i--)
      {
        var k = keys[i];
        // "pair" is kept regardless of the requested rules, and unkeyed rules are removed; a base
        // set of six with rules {"file"} leaves the file and pair rules, both enabled.
        if (k == "pair" || (k != null && rules.Contains(k)))
          t.IgnoreRules[i].IsEnabled = true;
        else
          t.IgnoreRules.RemoveAt(i);
      }
      return true;
    }

    private static string RuleNames(ClashTest t)
    {
      // Sorting makes the comparison independent of the order in which the rules are stored.
      return string.Join("|", t.IgnoreRules.Where(r => r.IsEnabled)
        .Select(r => r.DisplayName).OrderBy(n => n, StringComparer.Ordinal));
    }

    private static ClashTest BuildTest(Document doc, TestSpec spec, SavedItem setA, SavedItem setB, out bool rulesOk)
    {
      // Tolerance is given in millimetres: with the document in metres the scale is 0.001, so 25
      // mm is stored as 0.025.
      double scale = UnitConversion.ScaleFactor(Units.Millimeters, doc.Units);
      var t = new ClashTest
      {
        DisplayName = spec.Name,
        TestType = TypeOf(spec.Kind),
        Tolerance = spec.ToleranceMm * scale
      };
      // Each side is built from its saved set through a selection source created by the document's
      // selection sets.
      t.SelectionA.Selection.CopyFrom(new SelectionSourceCollection { doc.SelectionSets.CreateSelectionSource(setA) });
      t.SelectionB.Selection.CopyFrom(new SelectionSourceCollection { doc.SelectionSets.CreateSelectionSource(setB) });
      // Both sides test triangles only.
      t.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles;
      t.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles;
      rulesOk = ApplyRules(t, spec.Rules);
      return t;
    }

    private static bool SameRules(ClashTest a, ClashTest b)
    {
      // The count covers all rules, while the names come only from enabled ones.
      return a.IgnoreRules.Count == b.IgnoreRules.Count && RuleNames(a) == RuleNames(b);
    }

    private static bool SameTest(ClashTest existing, ClashTest wanted)
    {
      // Tolerances are compared within 1e-9 in document units, so rounding from the unit scaling
      // does not alone make a test look changed.
      return existing.DisplayName == wanted.DisplayName
        && existing.TestType == wanted.TestType
        && Math.Abs(existing.Tolerance - wanted.Tolerance) < 0.000000001
        && existing.SelectionA.Selection.ValueEquals(wanted.SelectionA.Selection)
        && existing.SelectionB.Selection.ValueEquals(wanted.SelectionB.Selection)
        && SameRules(existing, wanted);
    }

    /// <summary>
    /// RuleKey's positional fallback reads entries by index, so this order is what an unrecognised
    /// rule at a given position is mapped to.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] RuleOrder =
    {
      new KeyValuePair<string, string>("layer", "same layer"),
      new KeyValuePair<string, string>("group", "group/block/cell"),
      new KeyValuePair<string, string>("file", "same file"),
      new KeyValuePair<string, string>("composite", "same composite object"),
      new KeyValuePair<string, string>("pair", "previously found pair"),
      new KeyValuePair<string, string>("snap", "snap points"),
    };

    // ── Plan & uygulama ───────────────────────────────────────────────────────

    public static string Run(string data, bool apply)
    {
      // Needs an active document with at least one model; Clash Detective is also required before
      // any set is written.
      var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
      if (doc == null || doc.Models.Count == 0)
        throw new InvalidOperationException("Navisworks'te açık model yok / no model is open in Navisworks");
      var payload = Parse(data);
      var clash = RequireClash(doc);

      var setRows = new List<string>();
      // A dry run never creates the folder; with no folder, every set reports new.
      var folder = apply ? EnsureFolder(doc) : FindFolder(doc);
      foreach (var spec in payload.Sets)
      {
        var missing = new List<string>();
        int scopeCount;
        var search = BuildSearch(doc, spec, missing, out scopeCount);
        // An explicit scope that matched no model reports zero items without running the search.
        int count = spec.Scope != null && scopeCount == 0 ? 0 : search.FindAll(doc, false).Count;
        var existing = FindSet(folder, spec.Key);
        string status;
        // A set counts as same only when it is a search set with the same name and an equal
        // search; any other item with the key is changed and gets replaced.
        if (existing == null) status = "new";
        else status = existing is SelectionSet es && es.HasSearch
              && es.DisplayName == spec.Name && es.Search.ValueEquals(search) ? "same" : "changed";
        if (apply && status != "same")
        {
          folder = EnsureFolder(doc);
          var fresh = new SelectionSet(search) { DisplayName = spec.Name };
          // Var olan küme aynı konumda yenisiyle değiştirilir; yoksa klasöre eklenir.
          var parent = existing?.Parent;
          // The position is taken in the existing item's own parent, which can be a subfolder, so
          // a replaced set keeps its place there.
          int position = existing == null || parent == null ? -1 : parent.Children.IndexOf(existing);
          if (position >= 0 && parent != null)
            doc.SelectionSets.ReplaceWithCopy(parent, position, fresh);
          else
            doc.SelectionSets.AddCopy(folder, fresh);
          // Looked up again after each write so that later FindSet calls, including the test
          // lookups below, see the updated folder.
          folder = FindFolder(doc);
        }
        // items and scope come from the search; missing lists scope names that matched no model.
        setRows.Add("{\"key\":" + Json.Str(spec.Key) + ",\"name\":" + Json.Str(spec.Name)
          + ",\"status\":" + Json.Str(status) + ",\"items\":" + count + ",\"scope\":" + scopeCount
          + ",\"missing\":" + Json.Arr(missing) + "}");
      }

      var testRows = new List<string>();
      bool rulesOk = true;
      bool testsChanged = false;
      // Where several tests share a key, the first found in depth-first order is the one compared
      // and edited.
      var tests = new Dictionary<string, ClashTest>();
      foreach (var t in LanmeToTests(doc))
      {
        var k = TestKeyOf(t.DisplayName);
        if (k != null && !tests.ContainsKey(k)) tests[k] = t;
      }
      // Set keys from this payload, used by the dry run to accept a test whose sets have not been
      // written yet.
      var defined = new HashSet<string>(payload.Sets.Select(s => s.Key));
      foreach (var spec in payload.Tests)
      {
        tests.TryGetValue(spec.Key, out var existing);
        // Bu çalıştırmada test eklendi ya da düzenlendiyse eski nesne yeniden bulunur.
        if (testsChanged && existing != null) existing = FindTest(doc, spec.Key);
        // In apply mode the folder already holds the sets written above, so a test can use a set
        // created in this same run.
        var setA = FindSet(folder, spec.A);
        var setB = FindSet(folder, spec.B);
        string status, problem = "";
        if (setA == null || setB == null)
        {
          // When applying, both sets must already exist in the document. In a dry run, a set
          // missing from the document but defined in this payload counts as about to be created.
          // Such a test is reported as new or changed without being compared.
          if (apply) { status = "skipped"; problem = "set-missing"; }
          else if ((setA == null && !defined.Contains(spec.A)) || (setB == null && !defined.Contains(spec.B))) { status = "skipped"; problem = "set-missing"; }
          else status = existing == null ? "new" : "changed";
        }
        else
        {
          bool ok;
          // In a dry run the test is built but never added, purely for comparison.
          var wanted = BuildTest(doc, spec, setA, setB, out ok);
          rulesOk &= ok;
          status = existing == null ? "new" : (SameTest(existing, wanted) ? "same" : "changed");
          if (apply)
          {
            if (existing == null)
            {
              // The test is added at the top of the test tree.
              clash.TestsAddCopy(clash.Value.TestsRoot, wanted);
              testsChanged = true;
            }
            else if (status == "changed")
            {
              testsChanged = true;
              clash.TestsEditTestFromCopy(existing, wanted);
              var now = FindTest(doc, spec.Key);
              // The name is checked after the edit and set separately when it differs from the
              // requested one.
              if (now != null && now.DisplayName != spec.Name) clash.TestsEditDisplayName(now, spec.Name);
            }
          }
        }
        // problem is empty unless the test was skipped for a missing set.
        testRows.Add("{\"key\":" + Json.Str(spec.Key) + ",\"name\":" + Json.Str(spec.Name)
          + ",\"status\":" + Json.Str(status) + ",\"problem\":" + Json.Str(problem) + "}");
      }

      // Orphans are reported but never removed.
      folder = FindFolder(doc);
      var keys = payload.Sets.Select(s => s.Key).ToList();
      var orphanSets = folder == null ? new List<string>() :
        Descendants(folder).Where(c => !c.IsGroup && !keys.Any(k => IsSet(c, k))).Select(c => c.DisplayName).ToList();
      var testKeys = new HashSet<string>(payload.Tests.Select(t => t.Key));
      // Orphan tests are keyed tests whose key is absent from the payload; tests without a BT key
      // are not reported at all.
      var orphanTests = LanmeToTests(doc).Where(t => !testKeys.Contains(TestKeyOf(t.DisplayName) ?? "")).Select(t => t.DisplayName).ToList();
      // applied echoes the apply flag, and rules is false if loading the base rule set failed for
      // any test that was built.
      return "{\"type\":\"clashPlan\",\"plan\":{\"applied\":" + Json.Bool(apply) + ",\"sets\":" + Json.Raw(setRows)
        + ",\"tests\":" + Json.Raw(testRows) + ",\"orphanSets\":" + Json.Arr(orphanSets) + ",\"orphanTests\":" + Json.Arr(orphanTests)
        + ",\"ignoredSets\":" + Json.Arr(payload.Ignored) + ",\"rules\":" + Json.Bool(rulesOk) + "}}";
    }
  }
}
