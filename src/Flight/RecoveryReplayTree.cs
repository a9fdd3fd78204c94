/*
 * Buffers sequenced recovery inputs as one tree per root and replays each tree depth-first through
 * the supplied callback. Accept keeps a stack of open ancestors and pops it until the input's
 * parent is on top. The callback gets a continuation that replays that node's children, and must
 * call it once whenever children exist. Finish must follow the last input, or the final tree is
 * never replayed.
 */
namespace ValdaTec.Flight;

/// <summary>
/// Rebuilds the recorder's phase-nested branch edges in the original total
/// order. A new root flushes the previous tree; a child is attached to the
/// open current point and therefore regains the original Point/Event depth.
/// </summary>
internal sealed class RecoveryReplayTree
{
    private sealed class Node
    {
        public Node(RecoveryInput input)
        {
            Input = input;
            Children = new List<Node>();
        }
        public RecoveryInput Input { get; }
        public List<Node> Children { get; }
    }

    private Action<RecoveryInput, Action> _apply;
    private int _capacity;
    private readonly List<Node> _stack;
    private Node? _root;
    private long _lastSequence;
    private int _count;

    public RecoveryReplayTree(Action<RecoveryInput, Action> apply, int capacity)
    {
        _apply = apply; _capacity = capacity;
        _stack = new();
    }

    public void Accept(RecoveryInput input)
    {
        // Sequences must strictly increase and each parent must come earlier than its child; for
        // example, after sequence 7 an input numbered 7, or one naming parent 9, is rejected.
        if (_capacity < 1 || input.Sequence <= _lastSequence || input.ParentSequence < 0 ||
            input.ParentSequence >= input.Sequence) throw new InvalidDataException("Invalid recovery input ordering");
        if (input.ParentSequence == 0)
        {
            Flush();
            _root = new Node(input);
            _stack.Clear(); _stack.Add(_root); _count = 1;
        }
        else
        {
            while (_stack.Count > 0 && _stack[^1].Input.Sequence != input.ParentSequence) _stack.RemoveAt(_stack.Count - 1);
            // The count includes the root, so capacity 3 allows a root plus two descendants. A
            // parent missing from the stack empties it and throws.
            if (_stack.Count == 0 || ++_count > _capacity) throw new InvalidDataException("Invalid or oversized recovery input group");
            var child = new Node(input);
            _stack[^1].Children.Add(child);
            _stack.Add(child);
        }
        _lastSequence = input.Sequence;
    }

    public void Finish() => Flush();

    private void Flush()
    {
        if (_root == null) return;
        Replay(_root);
        _root = null; _stack.Clear(); _count = 0;
    }

    private void Replay(Node node)
    {
        var consumed = false;
        _apply(node.Input, () =>
        {
            if (consumed) throw new InvalidDataException("Nested inputs consumed twice");
            consumed = true;
            foreach (var child in node.Children) Replay(child);
        });
        if (node.Children.Count > 0 && !consumed) throw new InvalidDataException("Nested inputs were not consumed");
    }
}
