// Stand-in for Revit's API: collectors, element filters, filter rules and view filter elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document _doc;
        readonly View _view;
        readonly List<Func<Element, bool>> _tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document doc) { _doc = doc; }
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            _doc = doc;
            _view = doc.GetElement(viewId) as View;
            if (_view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId isn't a view");
        }

        FilteredElementCollector Where(Func<Element, bool> t) { _tests.Add(t); return this; }

        public FilteredElementCollector OfClass(Type type) { return Where(type.IsInstanceOfType); }
        public FilteredElementCollector OfCategory(BuiltInCategory c) { var n = c.ToString(); return Where(e => e.D.Category == n); }
        public FilteredElementCollector OfCategoryId(ElementId id) { return Where(e => e.Category != null && e.Category.Id == id); }
        public FilteredElementCollector WhereElementIsElementType() { return Where(e => e is ElementType); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Where(e => !(e is ElementType)); }
        public FilteredElementCollector WherePasses(ElementFilter f) { return Where(f.Passes); }
        public int GetElementCount() { return this.Count(); }

        public IEnumerator<Element> GetEnumerator()
        {
            return _doc.Els.Values.ToList().Where(e => (_view == null || e.ShowsIn(_view)) && _tests.All(t => t(e))).GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<string> _cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _cats = new HashSet<string>(categories.Select(c => c.ToString())); }
        internal override bool Passes(Element e) { return e.D.Category != null && _cats.Contains(e.D.Category); }
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IList<ElementFilter> filters) { Filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() { return Filters.ToList(); }
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Passes(Element e) { return Filters.All(f => f.Passes(e)); }
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Passes(Element e) { return Filters.Any(f => f.Passes(e)); }
    }

    public class ElementParameterFilter : ElementFilter
    {
        readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) { _rules = new List<FilterRule> { rule }; }
        public IList<FilterRule> GetRules() { return _rules.ToList(); }
        internal override bool Passes(Element e) { return _rules.All(r => r.Test(e)); }
    }

    public abstract class FilterRule
    {
        public abstract ElementId GetRuleParameter();
        internal abstract bool Test(Element e);
        internal abstract RuleData ToData();

        // The parameter a rule reads: a built-in one by its negative id, or a parameter element.
        internal static Parameter Find(Element e, ElementId param)
        {
            if (param.Value < 0) return e.get_Parameter((BuiltInParameter)(int)param.Value);
            var pe = e.Doc.GetElement(param);
            return pe == null ? null : e.LookupParameter(pe.Name);
        }

        internal static FilterRule FromData(Document doc, RuleData d)
        {
            FilterRule r;
            ElementId param = ParamId(doc, d.Param);
            switch (d.Storage)
            {
                case "Double": r = new FilterDoubleRule(param, FilterNumericRuleEvaluator.Of(d.Eval), Convert.ToDouble(d.Value, CultureInfo.InvariantCulture), 1e-6); break;
                case "Integer": r = new FilterIntegerRule(param, FilterNumericRuleEvaluator.Of(d.Eval), Convert.ToInt32(d.Value, CultureInfo.InvariantCulture)); break;
                case "ElementId": r = new FilterElementIdRule(param, FilterNumericRuleEvaluator.Of(d.Eval), new ElementId(Convert.ToInt64(d.Value, CultureInfo.InvariantCulture))); break;
                default: r = new FilterStringRule(param, FilterStringRuleEvaluator.Of(d.Eval), Convert.ToString(d.Value, CultureInfo.InvariantCulture)); break;
            }
            return d.Not ? new FilterInverseRule(r) : r;
        }

        static ElementId ParamId(Document doc, string p)
        {
            BuiltInParameter b;
            long n;
            if (Enum.TryParse(p, out b)) return new ElementId(b);
            if (long.TryParse(p, out n)) return new ElementId(n);
            var pe = doc.Els.Values.OfType<ParameterElement>().FirstOrDefault(x => x.Name == p);
            return pe != null ? pe.Id : ElementId.InvalidElementId;
        }

        internal static string ParamKey(ElementId id)
        {
            return id.Value < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)id.Value) ? ((BuiltInParameter)(int)id.Value).ToString() : id.ToString();
        }
    }

    public class FilterInverseRule : FilterRule
    {
        readonly FilterRule _inner;
        public FilterInverseRule(FilterRule inner) { _inner = inner; }
        public FilterRule GetInnerRule() { return _inner; }
        public override ElementId GetRuleParameter() { return _inner.GetRuleParameter(); }
        internal override bool Test(Element e) { return !_inner.Test(e); }
        internal override RuleData ToData() { var d = _inner.ToData(); d.Not = true; return d; }
    }

    public abstract class FilterValueRule : FilterRule
    {
        protected readonly ElementId Param;
        protected FilterValueRule(ElementId param) { Param = param; }
        public override ElementId GetRuleParameter() { return Param; }
    }

    public class FilterStringRule : FilterValueRule
    {
        readonly FilterStringRuleEvaluator _eval;
        public FilterStringRule(ElementId param, FilterStringRuleEvaluator eval, string value) : base(param) { _eval = eval; RuleString = value; }
        public string RuleString { get; }
        public FilterStringRuleEvaluator GetEvaluator() { return _eval; }
        internal override bool Test(Element e)
        {
            var p = Find(e, Param);
            string s = p == null ? null : (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString());
            return s != null && _eval.Evaluate(s, RuleString);
        }
        internal override RuleData ToData() { return new RuleData { Param = ParamKey(Param), Eval = _eval.Key, Storage = "String", Value = RuleString }; }
    }

    public class FilterDoubleRule : FilterValueRule
    {
        readonly FilterNumericRuleEvaluator _eval;
        readonly double _eps;
        public FilterDoubleRule(ElementId param, FilterNumericRuleEvaluator eval, double value, double epsilon) : base(param) { _eval = eval; RuleValue = value; _eps = epsilon; }
        public double RuleValue { get; }
        public FilterNumericRuleEvaluator GetEvaluator() { return _eval; }
        internal override bool Test(Element e) { var p = Find(e, Param); return p != null && p.HasValue && _eval.Evaluate(p.AsDouble() - RuleValue, _eps); }
        internal override RuleData ToData() { return new RuleData { Param = ParamKey(Param), Eval = _eval.Key, Storage = "Double", Value = RuleValue }; }
    }

    public class FilterIntegerRule : FilterValueRule
    {
        readonly FilterNumericRuleEvaluator _eval;
        public FilterIntegerRule(ElementId param, FilterNumericRuleEvaluator eval, int value) : base(param) { _eval = eval; RuleValue = value; }
        public int RuleValue { get; }
        public FilterNumericRuleEvaluator GetEvaluator() { return _eval; }
        internal override bool Test(Element e) { var p = Find(e, Param); return p != null && p.HasValue && _eval.Evaluate(p.AsInteger() - RuleValue, 0); }
        internal override RuleData ToData() { return new RuleData { Param = ParamKey(Param), Eval = _eval.Key, Storage = "Integer", Value = RuleValue }; }
    }

    public class FilterElementIdRule : FilterValueRule
    {
        readonly FilterNumericRuleEvaluator _eval;
        public FilterElementIdRule(ElementId param, FilterNumericRuleEvaluator eval, ElementId value) : base(param) { _eval = eval; RuleValue = value; }
        public ElementId RuleValue { get; }
        public FilterNumericRuleEvaluator GetEvaluator() { return _eval; }
        internal override bool Test(Element e) { var p = Find(e, Param); return p != null && p.HasValue && _eval.Evaluate(p.AsElementId().Value - RuleValue.Value, 0); }
        internal override RuleData ToData() { return new RuleData { Param = ParamKey(Param), Eval = _eval.Key, Storage = "ElementId", Value = RuleValue.Value }; }
    }

    public abstract class FilterStringRuleEvaluator
    {
        internal abstract string Key { get; }
        internal abstract bool Evaluate(string have, string want);
        internal static FilterStringRuleEvaluator Of(string key)
        {
            switch (key)
            {
                case "contains": return new FilterStringContains();
                case "begins_with": return new FilterStringBeginsWith();
                default: return new FilterStringEquals();
            }
        }
    }
    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        internal override string Key { get { return "equals"; } }
        internal override bool Evaluate(string have, string want) { return string.Equals(have, want, StringComparison.OrdinalIgnoreCase); }
    }
    public class FilterStringContains : FilterStringRuleEvaluator
    {
        internal override string Key { get { return "contains"; } }
        internal override bool Evaluate(string have, string want) { return have.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0; }
    }
    public class FilterStringBeginsWith : FilterStringRuleEvaluator
    {
        internal override string Key { get { return "begins_with"; } }
        internal override bool Evaluate(string have, string want) { return have.StartsWith(want, StringComparison.OrdinalIgnoreCase); }
    }

    public abstract class FilterNumericRuleEvaluator
    {
        internal abstract string Key { get; }
        // diff is the element's value less the rule's.
        internal abstract bool Evaluate(double diff, double eps);
        internal static FilterNumericRuleEvaluator Of(string key)
        {
            switch (key)
            {
                case "greater": return new FilterNumericGreater();
                case "less": return new FilterNumericLess();
                default: return new FilterNumericEquals();
            }
        }
    }
    public class FilterNumericEquals : FilterNumericRuleEvaluator
    {
        internal override string Key { get { return "equals"; } }
        internal override bool Evaluate(double diff, double eps) { return Math.Abs(diff) <= eps; }
    }
    public class FilterNumericGreater : FilterNumericRuleEvaluator
    {
        internal override string Key { get { return "greater"; } }
        internal override bool Evaluate(double diff, double eps) { return diff > eps; }
    }
    public class FilterNumericLess : FilterNumericRuleEvaluator
    {
        internal override string Key { get { return "less"; } }
        internal override bool Evaluate(double diff, double eps) { return diff < -eps; }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value)
        {
            return new FilterStringRule(parameter, new FilterStringEquals(), value);
        }
    }

    public class ParameterFilterElement : Element
    {
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> categories, ElementFilter filter)
        {
            // Unlike Revit, which also rejects categories that can't be used in a view filter and
            // filters that a view filter can't hold, this stub only checks that the name is new.
            if (doc.Els.Values.OfType<ParameterFilterElement>().Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A filter named " + name + " already exists");
            var d = new ElementData
            {
                Class = "ParameterFilterElement", Name = name,
                Filter = new FilterData { Categories = categories.Select(c => Enum.IsDefined(typeof(BuiltInCategory), (int)c.Value) ? ((BuiltInCategory)(int)c.Value).ToString() : c.ToString()).ToList(), Rules = ToData(filter) },
            };
            return (ParameterFilterElement)doc.Create(d);
        }

        public ICollection<ElementId> GetCategories()
        {
            return D.Filter.Categories.Select(c => Category.Of(Doc, c).Id).ToList();
        }

        public ElementFilter GetElementFilter() { return D.Filter.Rules == null ? null : FromData(Doc, D.Filter.Rules); }

        static ElementFilter FromData(Document doc, RuleData d)
        {
            if (d.And != null) return new LogicalAndFilter(d.And.Select(x => FromData(doc, x)).ToList());
            if (d.Or != null) return new LogicalOrFilter(d.Or.Select(x => FromData(doc, x)).ToList());
            return new ElementParameterFilter(FilterRule.FromData(doc, d));
        }

        static RuleData ToData(ElementFilter f)
        {
            var and = f as LogicalAndFilter;
            if (and != null) return new RuleData { And = and.GetFilters().Select(ToData).ToList() };
            var or = f as LogicalOrFilter;
            if (or != null) return new RuleData { Or = or.GetFilters().Select(ToData).ToList() };
            var rules = ((ElementParameterFilter)f).GetRules();
            return rules.Count == 1 ? rules[0].ToData() : new RuleData { And = rules.Select(r => r.ToData()).ToList() };
        }
    }
}
