/*
 * Records a tree of named time scopes. Enter opens a child of the current scope and makes it
 * current, and Exit stamps its end and steps back to the parent, so calls must pair. Calls are
 * kept only where DEVMODE is defined at the call site, and DummyTiming turns them into no-ops.
 * ToString prints the tree with invariant-culture numbers.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Lidgren.Core;

namespace DiffCore;

public sealed class Timing : TimingBase
{
    public Timing(string name) : base(name) { }
}

public sealed class DummyTiming : TimingBase
{
    public DummyTiming() : base(string.Empty) { }
    
    public override void Enter(string scope)
    {
    }

    public override void Exit()
    {
    }
    
    public override string ToString()
    {
        return "";
    }

    public static DummyTiming Instance = new DummyTiming();
}

public class TimingBase
{
    private readonly TimingScope m_root;
    private TimingScope m_current;

    public TimingBase(string name)
    {
        m_root = new TimingScope() {Start = Stopwatch.GetTimestamp(), Name = name, Children = new List<TimingScope>()};
        m_current = m_root;
    }

    [Conditional("DEVMODE")]
    public virtual void Enter(string scope)
    {
        TimingScope child = new TimingScope() {Name = scope, Start = Stopwatch.GetTimestamp(), Parent = m_current};
        if (m_current.Children == null)
            m_current.Children = new List<TimingScope>();
        child.Parent = m_current;
        m_current.Children.Add(child);
        m_current = child;
    }

    [Conditional("DEVMODE")]
    public virtual void Exit()
    {
        m_current.End = Stopwatch.GetTimestamp();
        m_current = m_current.Parent!;
    }

    public override string ToString()
    {
        var entryCulture = CultureInfo.CurrentCulture;
        // Switched to invariant culture while formatting, so the milliseconds always use a dot,
        // and restored afterwards.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        StringBuilder bdr = new StringBuilder();
        m_root.AppendResult(bdr, 0);
        CultureInfo.CurrentCulture = entryCulture;
        return bdr.ToString();
    }
}

public sealed class TimingScope
{
    public string Name;
    public long Start;
    public long End;
    public TimingScope Parent;
    public List<TimingScope> Children;

    public void AppendResult(StringBuilder bdr, int indent)
    {
        // A scope that is still open is measured up to now.
        if (End == 0)
            End = Stopwatch.GetTimestamp();
        // Each level indents three spaces inside a 42-wide left-aligned name column; 0.0125 s
        // prints as 12.50 in a 10-wide column.
        bdr.AppendFormat("{0,-42} {1,10} ms\n", new string(' ', indent * 3) + Name, (TimeService.TicksToSeconds(End - Start) * 1000.0).ToString("F2"));
        if (Children != null)
        {
            foreach (var childScope in Children)
                childScope.AppendResult(bdr, indent + 1);
        }
    }
}
