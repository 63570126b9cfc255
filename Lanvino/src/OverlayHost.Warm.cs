/*
 * Warms the add-in before use by forcing JIT compilation through RuntimeHelpers.PrepareMethod and
 * by running sample System.Text.Json and GDI+ work once. Before a method is prepared, Named scans
 * its IL for call targets and static-field accesses. BlockedBy then refuses any method whose own
 * body, or the body of a small callee that may be inlined, touches a before-field-init type of
 * this assembly whose class initialiser CctorClear and BodyClear cannot show to do only leaf work.
 * Walk prepares closed generic instantiations with value-type arguments that a body reaches. The
 * caches and counters are shared static state, and Ops must be filled by BuildOps before any scan.
 * Exceptions caught in these steps are mostly counted through Fail.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

using ExcelDna.Integration;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Warm
        {
            /// <summary>
            /// Outermost type names without generic arity, in the form Root produces. The set is
            /// ordinal, so case must match exactly.
            /// </summary>
            static readonly HashSet<string> Roots = new HashSet<string>(StringComparer.Ordinal)
            {
                "WindowSubclass", "TraceFollow", "TraceShow", "EngineAsk", "Freshness", "XBook",
                "JsonRead", "BuildClock", "GridStill", "SnapshotBuilder",
                "OverlayHost", "OverlayContext",
                "OverlayKit", "OverlayGeometry", "GridFrame", "PaneGeom", "PaneOrigin",
                "OverlayRect", "Placement", "OverlayScene", "OverlaySlot", "OverlaySource",
                "GdiText", "OverlayBezier", "OverlayPins", "OverlayHitTargets", "SheetCanvas",
                "DCompLayer", "MirrorGpu", "MirrorStrip", "MirrorTrace", "ZeroLag",
                "SpriteCache", "ScrollFeed", "EtwApi", "EtwPlacement", "EtwResult",
                "MirrorRowCheck", "RowLayout", "OffGridReader", "SheetSizes", "AxisRuns",
                "RefSlots", "RefPalette", "TraceLinesView", "OverlayRefMarks",
                "FormulaBarHighlight", "FormulaBarMath", "BarBox", "BarRequest", "BarRead",
                "TraceLinesStyle", "TraceLinePath", "TreeRouter",
                "HoverCardView", "HoverCardModel", "HoverCardLayout", "SharedRefView",
                "AnchorMarksView", "RouteView", "EtwSample", "EtwDest",
                "CanvasBackoff", "CanvasFallback", "CanvasLossRun", "HitTarget", "HiddenRuns",
                "TextRun", "PeekRef", "ArgRole", "Comparison", "HoverCardPlacement", "CardModel", "CardRow",
                "CardLayout", "CardOp", "CardRoundRect", "CardFill", "CardOutline", "CardText",
                "FormulaRun", "Evaluator", "Settings", "TracePayload", "Reveal",
                "NativeCore", "TraceBaseline", "ViewCapture", "PaintHistory",
                "LanvinoSettings", "WriteTx", "CapturedEdit", "CaptureSet",
                "StatusBarSafe", "Books", "Commands", "HeldRefs", "FocusHighlight",
                "CommandRegistry", "Licence", "ExplorerSession", "CrashRecords",
                "ShadowRecorder", "GridWitness", "TypingWatch", "ExcelEvents", "EventSink"
            };

            /// <summary>
            /// Feeds InitialisedAtStart, so CctorClear counts each of these types as clear, and
            /// touching their statics never blocks a method. GetNestedType and
            /// Assembly.GetType(name, false) return null when a type is absent, and
            /// InitialisedAtStart filters those nulls out.
            /// </summary>
            static readonly Type[] OnExcelsThread =
            {
                typeof(OverlayScene), typeof(OverlaySlot),
                typeof(OverlayHost).GetNestedType("Mirror", BindingFlags.NonPublic),
                typeof(OverlayHost).Assembly.GetType("Lanvino.ScrollFeed", false),
                typeof(OverlayHost).Assembly.GetType("Lanvino.EtwPlacement", false),
                typeof(AddIn), typeof(Settings), typeof(NativeCore),
                typeof(ExcelEvents), Named("FocusHighlight"),
                Named("CommandRegistry"), Named("Licence"), Named("ExplorerSession"),
                Named("CrashRecords"), Named("ShadowRecorder"), Named("GridWitness"),
                Named("TypingWatch")
            };

            /// <summary>
            /// Must stay declared after OnExcelsThread, because static field initialisers run in
            /// text order and an earlier position would see that array still null. Warm is listed
            /// because this code runs inside it, so its initialiser has already finished.
            /// </summary>
            static readonly HashSet<Type> InitialisedAtStart = new HashSet<Type>(
                OnExcelsThread.Where(t => t != null))
            {
                typeof(OverlayHost), typeof(TraceFollow), typeof(Warm)
            };

            // A callee's initialiser may touch allocations and library calls
            // and type-level caches, all leaf work; anything under one of
            // these namespaces, a call to the type that runs it or to a plain
            // library method in ClearCalls is accepted, anything else fails.
            static readonly string[] ClearNamespaces =
                { "System.Collections", "System.Text.RegularExpressions", "System.Linq" };

            // Library calls a plain initialiser's own body may perform.
            static readonly HashSet<string> ClearCalls = new HashSet<string>(StringComparer.Ordinal)
            {
                "Object..ctor", "Guid..ctor", "IntPtr..ctor", "Array.Empty",
                "RuntimeHelpers.InitializeArray", "Stopwatch.StartNew", "Color.FromArgb",
                "StringComparer.get_Ordinal", "StringComparer.get_OrdinalIgnoreCase",
                "AutoResetEvent..ctor", "ManualResetEvent..ctor", "ValueTuple`2..ctor",
                "Environment.GetEnvironmentVariable", "TimeSpan.FromMilliseconds",
                "String.op_Equality", "String.op_Inequality", "Int32.TryParse",
                "JsonDocumentOptions.set_MaxDepth", "JsonSerializerOptions..ctor",
                "JsonSerializerOptions.set_MaxDepth", "ConditionalWeakTable`2..ctor",
                "Books.Hold", "Books.HoldById"
            };

            /// <summary>
            /// Empty until the first Fail call. Later failures only raise the count, so this keeps
            /// the earliest description in the form "what: ExceptionTypeName".
            /// </summary>
            static string _firstFailure = "";

            // Classes reached through inlined bodies whose own method cannot
            // be handed to Prepare, and whose disproof (CctorClear, precise)
            // could not rule out the class initialiser.
            static readonly HashSet<string> BlockedTypes = new HashSet<string>();
            // A precise disproof per type (false = a call inside keeps the
            // initialiser cold) and per method, so the recursive walks stay
            // near linear.
            static readonly Dictionary<Type, bool> ClearSeen = new Dictionary<Type, bool>();
            /// <summary>
            /// A null value means "not blocked". It is also seeded while a method is being
            /// examined, so a recursive revisit ends at once.
            /// </summary>
            static readonly Dictionary<MethodBase, Type> BlockedSeen = new Dictionary<MethodBase, Type>();
            static readonly List<string> ColdTypes = new List<string>();
            /// <summary>
            /// Shared by Prepare and Walk. Prepare adds a method before any of its checks, so
            /// skipped and blocked methods are never retried.
            /// </summary>
            static readonly HashSet<MethodBase> Seen = new HashSet<MethodBase>();
            /// <summary>
            /// Named looks up each opcode here, so this must hold BuildOps' table before any scan.
            /// While the table is empty, every scan stops at the first byte and finds nothing.
            /// </summary>
            static Dictionary<short, OpCode> Ops = new Dictionary<short, OpCode>();

            /// <summary>
            /// Closes a generic type definition over object, but only when every type parameter
            /// carries the class constraint; otherwise it returns null, and it also returns null
            /// for a type that is not a definition. Reference-type instantiations share one
            /// compiled body, so the object instantiation covers the code they all use. Example:
            /// Pool&lt;T&gt; where T : class yields Pool&lt;object&gt;, while Pool&lt;T&gt; with no
            /// constraint yields null.
            /// </summary>
            static Type OverReferences(Type open)
            {
                try
                {
                    Type[] args = open.GetGenericArguments();
                    // A parameter may carry further constraints that object does not meet, such as
                    // an interface or a base class. MakeGenericType then throws, and the catch
                    // records the failure and returns null.
                    if (!open.IsGenericTypeDefinition || args.Any(a =>
                            (a.GenericParameterAttributes & GenericParameterAttributes
                                .ReferenceTypeConstraint) == 0))
                    {
                        return null;
                    }
                    return open.MakeGenericType(args.Select(_ => typeof(object)).ToArray());
                }
                catch (Exception ex) { Fail(open.Name, ex); return null; }
            }

            /// <summary>
            /// Walks out to the outermost declaring type and drops the arity suffix. Example: a
            /// type nested in OverlayHost gives "OverlayHost", and a top-level Pool`1 gives "Pool".
            /// </summary>
            static string Root(Type t)
            {
                while (t.DeclaringType != null) t = t.DeclaringType;
                return t.Name.Split('`')[0];
            }

            // Declared members only: inherited ones belong to their
            // declaring type and are warmed when that type's visit names
            // them, because PrepareMethod takes the declaring method.
            static IEnumerable<MethodBase> MethodsOf(Type t)
            {
                // Static constructors are filtered out, so a class initialiser is never among the
                // returned methods. ToArray runs the reflection inside this try; a lazy query
                // would throw later, outside it.
                try
                {
                    return t.GetMethods(All).Cast<MethodBase>()
                        .Concat(t.GetConstructors(All).Where(c => !c.IsStatic))
                        .ToArray();
                }
                catch (Exception ex) { Fail(t.Name, ex); return Array.Empty<MethodBase>(); }
            }

            /// <summary>
            /// Counts every failure routed here in _failed, but keeps only the first description.
            /// </summary>
            static void Fail(string what, Exception ex)
            {
                _failed++;
                if (_firstFailure.Length == 0) _firstFailure = what + ": " + ex.GetType().Name;
            }

            /// <summary>
            /// Compiles one method unless it has no IL for the JIT, is open generic, or BlockedBy
            /// finds a class initialiser the compile might run. Each first visit ends in _skipped,
            /// _blocked, _generics or _methods, or in _failed through Fail. The generic flag picks
            /// between the two success counters, and a repeat visit counts nothing.
            /// </summary>
            static void Prepare(MethodBase m, bool generic)
            {
                if (!Seen.Add(m)) return;
                // PinvokeImpl, InternalCall and any code type other than IL (native, OPTIL or
                // runtime) leave nothing to prepare. Abstract and open generic methods have no
                // compilable body.
                if (m.IsAbstract || m.ContainsGenericParameters
                    || (m.Attributes & MethodAttributes.PinvokeImpl) != 0
                    || (m.MethodImplementationFlags
                        & (MethodImplAttributes.InternalCall | MethodImplAttributes.CodeTypeMask)) != 0)
                {
                    _skipped++;
                    return;
                }
                Type by = BlockedBy(m);
                if (by != null)
                {
                    _blocked++;
                    // Keeps the name of the type that held this method back, so the set lists
                    // which class initialisers kept methods cold.
                    BlockedTypes.Add(by.Name);
                    return;
                }
                try
                {
                    RuntimeTypeHandle[] inst = Instantiation(m);
                    // A method with no generic context uses the plain overload. Otherwise the
                    // handles from Instantiation give PrepareMethod a concrete instantiation to
                    // compile.
                    if (inst == null) RuntimeHelpers.PrepareMethod(m.MethodHandle);
                    else RuntimeHelpers.PrepareMethod(m.MethodHandle, inst);
                    if (generic) _generics++;
                    else _methods++;
                }
                catch (Exception ex) { Fail(m.Name, ex); }
            }

            /// <summary>
            /// Gathers type handles for the declaring type's generic arguments first, then the
            /// method's own. Example: Dictionary&lt;string,int&gt;.TryAdd gives two handles, string
            /// then int; a non-generic method on a non-generic type gives null.
            /// </summary>
            static RuntimeTypeHandle[] Instantiation(MethodBase m)
            {
                var handles = new List<RuntimeTypeHandle>();
                Type t = m.DeclaringType;
                if (t != null && t.IsGenericType)
                    handles.AddRange(t.GetGenericArguments().Select(a => a.TypeHandle));
                if (m.IsGenericMethod)
                    handles.AddRange(m.GetGenericArguments().Select(a => a.TypeHandle));
                return handles.Count != 0 ? handles.ToArray() : null;
            }

            /// <summary>
            /// True only for a closed method whose declaring type or own generic arguments contain
            /// a value type at any depth, since such instantiations get their own code instead of
            /// sharing one body. Types under the three namespace prefixes below are excluded.
            /// Example: List&lt;int&gt;.Add qualifies and List&lt;string&gt;.Add does not.
            /// </summary>
            static bool NeedsCompile(MethodBase m)
            {
                Type t = m.DeclaringType;
                if (t == null || m.ContainsGenericParameters) return false;
                bool wideGeneric = t.IsGenericType &&
                    t.GetGenericArguments().Any(HasValueArg);
                if (!wideGeneric && m.IsGenericMethod)
                    wideGeneric = m.GetGenericArguments().Any(HasValueArg);
                if (!wideGeneric) return false;
                string ns = t.Namespace ?? "";
                return !ns.StartsWith("System.Windows", StringComparison.Ordinal)
                    && !ns.StartsWith("Microsoft.Office", StringComparison.Ordinal)
                    && !ns.StartsWith("ExcelDna", StringComparison.Ordinal);
            }

            /// <summary>
            /// Looks through generic arguments and array element types. Dictionary&lt;string,
            /// int[]&gt; qualifies through int[] and then int, while string[] does not.
            /// </summary>
            static bool HasValueArg(Type a)
            {
                if (a.IsValueType) return true;
                if (a.IsGenericType && a.GetGenericArguments().Any(HasValueArg))
                    return true;
                return a.IsArray && a.GetElementType() is Type e && HasValueArg(e);
            }

            /// <summary>
            /// Prepares value-type generic instantiations reached from m, including ldftn delegate
            /// targets, down to two call levels. Depth 0 prepares m's callees, depth 1 prepares
            /// theirs, and depth 2 returns at once. Seen methods are skipped before Prepare, so the
            /// walk never descends into them twice. _stop ends the walk early.
            /// </summary>
            static void Walk(MethodBase m, int depth)
            {
                if (_stop || depth > 1) return;
                foreach (MethodBase g in Named(m, delegates: true))
                {
                    if (!NeedsCompile(g) || Seen.Contains(g)) continue;
                    Prepare(g, generic: true);
                    Walk(g, depth + 1);
                }
            }

            /// <summary>
            /// Keys every public OpCodes field by its Value. For a two-byte opcode that Value is
            /// the 0xFE-prefixed code as a negative short, which matches the key Named computes.
            /// </summary>
            static Dictionary<short, OpCode> BuildOps()
            {
                var d = new Dictionary<short, OpCode>();
                foreach (FieldInfo f in typeof(OpCodes).GetFields(
                    BindingFlags.Public | BindingFlags.Static))
                {
                    OpCode o = (OpCode)f.GetValue(null);
                    d[o.Value] = o;
                }
                return d;
            }

            // The members a body branches to.
            static List<MethodBase> Named(MethodBase m, bool delegates,
                List<Type> statics = null)
            {
                // When statics is given, this also collects the declaring types of static fields
                // the body reads, addresses or writes. With delegates false, ldftn and ldvirtftn
                // targets are left out, so only call, callvirt, newobj and jmp targets count.
                List<MethodBase> targets = new List<MethodBase>();
                byte[] il;
                // Abstract, extern and runtime-implemented methods have no body and give null
                // here. Any reflection failure gives an empty list, so callers see no targets
                // rather than an exception.
                try { il = m.GetMethodBody()?.GetILAsByteArray(); }
                catch { return targets; }
                if (il == null) return targets;
                Type[] st, me;
                Type dt = m.DeclaringType;
                // This generic context lets ResolveMethod and ResolveField turn tokens that name
                // generic parameters into the concrete arguments, so a closed instantiation yields
                // closed callees.
                st = dt != null && dt.IsGenericType ? dt.GetGenericArguments() : null;
                me = m.IsGenericMethod ? m.GetGenericArguments() : null;
                for (int i = 0; i < il.Length; )
                {
                    // Two-byte opcodes begin with 0xFE, so the key becomes 0xFE00 combined with
                    // the next byte, wrapped to a negative short like OpCode.Value. An unknown
                    // code ends the scan, because the length of its operand cannot be known.
                    short code = il[i] == 0xFE ? (short)(0xFE00 | il[i + 1]) : il[i];
                    i += il[i] == 0xFE ? 2 : 1;
                    if (!Ops.TryGetValue(code, out OpCode op)) break;
                    if (op.OperandType == OperandType.InlineMethod
                        && (delegates || (op != OpCodes.Ldftn && op != OpCodes.Ldvirtftn)))
                    {
                        try
                        {
                            // The 4-byte token sits at i. It is read here, before the operand
                            // switch below steps past it.
                            MethodBase target = m.Module.ResolveMethod(BitConverter.ToInt32(il, i), st, me);
                            if (target != null) targets.Add(target);
                        }
                        catch (Exception ex)
                        {
                            Fail("a token: that call stays cold", ex);
                        }
                    }
                    // Only ldsfld, ldsflda and stsfld reach a type's statics. Instance field
                    // tokens are not collected.
                    if (statics != null
                        && op.OperandType == OperandType.InlineField
                        && (op == OpCodes.Ldsfld || op == OpCodes.Ldsflda
                            || op == OpCodes.Stsfld))
                    {
                        try
                        {
                            if (m.Module.ResolveField(BitConverter.ToInt32(il, i), st, me)
                                ?.DeclaringType is Type ft) statics.Add(ft);
                        }
                        catch (Exception ex)
                        {
                            Fail("a token: that field stays unread", ex);
                        }
                    }
                    // Steps past the operand. Example: a switch with 3 targets holds a 4-byte
                    // count plus three 4-byte offsets, so i moves 4 * (1 + 3) = 16 bytes. Every
                    // width not listed, including tokens, InlineI, InlineBrTarget and
                    // ShortInlineR, is 4 bytes.
                    switch (op.OperandType)
                    {
                        case OperandType.InlineNone: i += 0; break;
                        case OperandType.ShortInlineBrTarget:
                        case OperandType.ShortInlineI:
                        case OperandType.ShortInlineVar: i += 1; break;
                        case OperandType.InlineVar: i += 2; break;
                        case OperandType.InlineI8:
                        case OperandType.InlineR: i += 8; break;
                        case OperandType.InlineSwitch:
                            i += 4 * (1 + BitConverter.ToInt32(il, i)); break;
                        default: i += 4; break;
                    }
                }
                return targets;
            }

            /// <summary>
            /// Returns a type whose class initialiser could run while m is prepared, or null if
            /// there is none. The JIT may run a before-field-init initialiser when it compiles a
            /// method that touches that type's statics, and a callee inlined into m brings its own
            /// accesses along. Inline candidates are therefore checked recursively, and the first
            /// blocking type wins. A directly touched type blocks only if it belongs to this
            /// assembly, is marked BeforeFieldInit and is not proven clear.
            /// </summary>
            static Type BlockedBy(MethodBase m)
            {
                if (BlockedSeen.TryGetValue(m, out Type cached)) return cached;
                BlockedSeen[m] = null; // break recursion cycles
                var statics = new List<Type>();
                Type by = null;
                foreach (MethodBase callee in Named(m, false, statics))
                {
                    if (by == null && InlineCandidate(callee))
                    {
                        by = BlockedBy(callee);
                    }
                }
                by ??= statics.FirstOrDefault(t =>
                    t.Assembly == typeof(Warm).Assembly
                    && (t.Attributes & TypeAttributes.BeforeFieldInit) != 0
                    && !CctorClear(t));
                // Replaces the null seed with the final answer, so every later lookup for m is a
                // single dictionary read.
                BlockedSeen[m] = by;
                return by;
            }

            /// <summary>
            /// Treats a callee as possibly inlined when it is in this assembly, is not abstract,
            /// and is either marked AggressiveInlining or has IL no longer than
            /// InlineCandidateIlBytes. A callee without a body compares against null, which gives
            /// false, so it is not a candidate.
            /// </summary>
            static bool InlineCandidate(MethodBase callee)
            {
                if (callee.DeclaringType?.Assembly != typeof(Warm).Assembly
                    || callee.IsAbstract) return false;
                try
                {
                    // Declared inline beats size.
                    return (callee.MethodImplementationFlags
                        & MethodImplAttributes.AggressiveInlining) != 0
                        || callee.GetMethodBody()?.GetILAsByteArray().Length <= InlineCandidateIlBytes;
                }
                catch (Exception ex)
                {
                    Fail("a callee's body: read as inlined", ex);
                    return true; // cannot prove it harmless
                }
            }

            /// <summary>
            /// Decides whether t's class initialiser does only leaf work. Types in
            /// InitialisedAtStart and types without an initialiser are clear; otherwise BodyClear
            /// reads the initialiser's IL. Any exception makes the answer "not clear", and the
            /// result is cached per type.
            /// </summary>
            static bool CctorClear(Type t)
            {
                if (InitialisedAtStart.Contains(t)) return true;
                if (ClearSeen.TryGetValue(t, out bool cached)) return cached;
                ClearSeen[t] = true; // break recursion cycles optimistically
                bool clear;
                try
                {
                    ConstructorInfo cc = t.TypeInitializer;
                    clear = cc == null || BodyClear(cc, t, 0);
                }
                catch { clear = false; }
                ClearSeen[t] = clear;
                return clear;
            }

            /// <summary>
            /// Accepts a body when each call target is one of these: a constructor of t that is
            /// itself clear (nested up to three levels), a delegate constructor, a method of
            /// another assembly under ClearNamespaces, or a ClearCalls entry. Each static field it
            /// touches must also belong to t, to another assembly, or to a type with a clear
            /// initialiser. The first call outside these cases returns false.
            /// </summary>
            static bool BodyClear(MethodBase body, Type t, int depth)
            {
                var statics = new List<Type>();
                foreach (MethodBase callee in Named(body, delegates: false, statics))
                {
                    Type cd = callee.DeclaringType;
                    if (cd == null) return false;
                    // Follows constructor chaining inside t, so one constructor may call another.
                    // Depth stops at 3, so a cyclic chain cannot recurse forever. A constructor
                    // beyond that limit has to pass the checks below instead.
                    if (cd == t && callee.IsConstructor && depth < 3
                        && BodyClear(callee, t, depth + 1)) continue;
                    if (typeof(Delegate).IsAssignableFrom(cd)) continue; // ldftn site
                    string ns = cd.Namespace ?? "";
                    // StartsWith lets each prefix cover its sub-namespaces, so System.Collections
                    // also admits System.Collections.Generic and System.Collections.Concurrent.
                    // Calls into t's own assembly never pass this check.
                    if (cd.Assembly != t.Assembly
                        && ClearNamespaces.Any(n => ns.StartsWith(n, StringComparison.Ordinal)))
                        continue;
                    // Keys use the declaring type's reflection name, so generic types keep their
                    // arity, as in ValueTuple`2..ctor, and property getters appear as get_ plus
                    // the property name.
                    if (ClearCalls.Contains(cd.Name + "." + callee.Name)) continue;
                    return false;
                }
                // Static fields of other types in this assembly recurse into CctorClear. The
                // optimistic seed there lets initialisers that reference each other settle instead
                // of looping.
                return statics.All(s => s == t || s.Assembly != t.Assembly
                    || CctorClear(s));
            }

            /// <summary>
            /// Runs sample JSON and drawing work once, so these library code paths are compiled
            /// before real use. Each area has its own try: a failure in one is counted through
            /// Fail, and the other still runs.
            /// </summary>
            static void Libraries()
            {
                try
                {
                    // The sample holds every JSON value kind the readers below touch: object,
                    // array, string, integer, fractional number, true, false and null.
                    const string Sample = "{\"ok\":true,\"total_children\":2,\"children\":[{\"sheet\":\"A\",\"address\":\"A1\",\"kind\":\"cell\",\"row\":1,\"col\":2,\"extent\":[1,2,3,4],\"f\":1.5,\"on\":false,\"none\":null}]}";
                    using (JsonDocument doc = JsonDocument.Parse(Sample, new JsonDocumentOptions { MaxDepth = 4096 }))
                    {
                        JsonElement root = doc.RootElement;
                        // The results here and below are discarded; only the code paths run
                        // matter.
                        _ = root.TryGetProperty("ok", out JsonElement okElement) && okElement.GetBoolean();
                        if (root.TryGetProperty("children", out JsonElement children)
                            && children.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement child in children.EnumerateArray())
                            {
                                foreach (JsonProperty p in child.EnumerateObject()) _ = p.Name;
                                if (child.TryGetProperty("extent", out JsonElement extent)
                                    && extent.GetArrayLength() == 4)
                                    extent[0].GetInt32();
                                if (child.TryGetProperty("sheet", out JsonElement sheet)) sheet.GetString();
                                if (child.TryGetProperty("f", out JsonElement f)) f.GetDouble();
                                if (child.TryGetProperty("row", out JsonElement row)) row.GetInt64();
                                child.GetRawText();
                            }
                        }
                    }
                    // JsonNode parsing, serialising an anonymous type and writing a JsonObject
                    // each use their own code paths apart from JsonDocument, so each one is run
                    // once.
                    JsonNode.Parse(Sample, null, new JsonDocumentOptions { MaxDepth = 4096 });
                    JsonSerializer.Serialize(new { op = "warm", n = 1 });
                    var options = new JsonSerializerOptions { MaxDepth = 4096 };
                    var obj = new JsonObject
                    {
                        ["op"] = "warm",
                        ["n"] = 1,
                        ["f"] = 1.5,
                        ["on"] = true,
                        ["list"] = new JsonArray("a", 2)
                    };
                    obj.ToJsonString(options);
                    if (JsonNode.Parse(Sample, null, new JsonDocumentOptions { MaxDepth = 4096 }) is JsonObject parsed)
                    {
                        parsed.ToJsonString(options);
                        // TryGetValue<bool> and TryGetValue<string> run the typed value reads, and
                        // their outcomes are thrown away.
                        if (parsed["ok"] is JsonValue okValue) okValue.TryGetValue<bool>(out _);
                        if (parsed["children"] is JsonArray list && list[0] is JsonObject first)
                        {
                            foreach (KeyValuePair<string, JsonNode> pair in first)
                            {
                                if (pair.Value is JsonValue value) value.TryGetValue<string>(out _);
                            }
                        }
                    }
                    // A settings round trip builds the serializer metadata for LanvinoSettings
                    // ahead of its first real load or save.
                    JsonSerializer.Deserialize<LanvinoSettings>(
                        JsonSerializer.Serialize(new LanvinoSettings(), options), options);
                    // A writer over an in-memory stream runs string escaping (the embedded quote),
                    // numbers, booleans and a nested array, producing no output that is kept.
                    using (var writer = new Utf8JsonWriter(new MemoryStream()))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("s", "a\"b");
                        writer.WriteNumber("n", 1);
                        writer.WriteBoolean("b", true);
                        writer.WriteStartArray("a");
                        writer.WriteNumberValue(1.5);
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                    }
                }
                catch (Exception ex) { Fail("json", ex); }

                try
                {
                    // A 32 by 32 premultiplied-ARGB bitmap is enough for one measurement and one
                    // text draw per face, plus one curve; nothing drawn is kept.
                    using (var bitmap = new Bitmap(32, 32, PixelFormat.Format32bppPArgb))
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        // The cloned format is owned here and disposed by its using.
                        using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
                        {
                            // Both faces are measured and drawn, so font creation and text layout
                            // run for each of them.
                            foreach (string face in new[] { "Segoe UI", "Consolas" })
                            {
                                using (var font = new Font(face, 11f, GraphicsUnit.Pixel))
                                {
                                    g.MeasureString("A1 warm", font, 200, format);
                                    using (var brush = new SolidBrush(Color.Navy))
                                        g.DrawString("A1", font, brush, 0f, 0f, format);
                                }
                            }
                            using (var pen = new Pen(Color.Navy, 1.5f))
                            using (var path = new GraphicsPath())
                            {
                                // An anti-aliased Bezier path and a small rectangle fill run curve
                                // and rectangle drawing once.
                                path.AddBezier(0f, 0f, 8f, 2f, 16f, 20f, 30f, 30f);
                                g.DrawPath(pen, path);
                                g.FillRectangle(Brushes.Navy, 1, 1, 2, 2);
                            }
                        }
                    }
                }
                catch (Exception ex) { Fail("gdi+", ex); }
            }
        }
    }
}
