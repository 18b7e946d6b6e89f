// Stand-in for the loader's generated binding of the game's native structs and its string and
// text helpers: only the fields that the mod reads and writes, kept in native memory.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MioGame;

public struct Vec_float_3
{
    public float x, y, z;
}

public struct Vec_float_4
{
    public float x, y, z, w;
}

public struct Transform
{
    public Vec_float_3 translation;
}

public struct Prefab_ref
{
    public uint hash;
}

public struct Zone
{
}

public unsafe struct Node2
{
    public Transform _transform;
    public Flags flags;
    public uint name_hash;
    public Node2* parent;
    public Node2* first_child;
    public Node2* next_sibling;
    public Ui_interactive_node* interactive;
    public String text;

    public enum Flags : uint
    {
        Hidden_bit = 1,
        Hidden_by_parent_bit = 2,
        Attribute_dirty_bit = 4,
        Unk_bit_2 = 8,
    }
}

public struct Ui_interactive_node
{
    public Rt_flags rt_flags;
    public TNode_Ui_interactive_node up, down, left, right;

    public enum Rt_flags : uint
    {
        Is_interactive = 1,
        Is_hovered = 2,
        Is_disabled = 4,
    }
}

public struct Ui_element
{
    public Status status;
    public float fade;
    public float fade_per_sec;

    public enum Status
    {
        Hidden,
        Appearing,
        Staying,
        Staying_unchanged,
    }
}

public unsafe struct Ui_group_node
{
    public Ui_element element;

    public Ui_element* as_ui_element() => (Ui_element*)Unsafe.AsPointer(ref element);
}

public struct Ui_scroll_rect
{
    public Vec_float_4 pad;
    public Vec_float_3 dim;
}

public struct Ui_text_node
{
    public float font_size;
    public float max_width;
}

public unsafe struct TNode_Ui_interactive_node
{
    public Node2* n;
    public Ui_interactive_node* d;
}

public unsafe struct TNode_Ui_group_node
{
    public Node2* n;
    public Ui_group_node* d;
}

public unsafe struct TNode_Ui_scroll_rect
{
    public Node2* n;
    public Ui_scroll_rect* d;
}

public unsafe struct TNode_Ui_text_node
{
    public Node2* n;
    public Ui_text_node* d;
}

public unsafe struct Array_data
{
    public byte* data;
}

public unsafe struct Array_String
{
    public uint count, capacity;
    public Array_data data;

    public void resize(uint size)
    {
        Native.Reserve(ref data, ref capacity, size, sizeof(String));
        count = size;
    }
}

public unsafe struct Array_Ui_settings__Widget
{
    public uint count, capacity;
    public Array_data data;
}

public unsafe struct Array_Node2_ptr
{
    public uint count, capacity;
    public Array_data data;

    public void push(Node2* node)
    {
        Native.Reserve(ref data, ref capacity, count + 1, sizeof(Node2*));
        ((Node2**)data.data)[count++] = node;
    }
}

[InlineArray(512)]
public struct Inline_array_512<T> where T : unmanaged
{
    private T element;
}

public struct Fixed_array<T> where T : unmanaged
{
    public Inline_array_512<T> data;
}

internal static unsafe class Native
{
    internal static T* Alloc<T>() where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));

    // Grows an array's storage to hold `count` elements; the added ones are zero.
    internal static void Reserve(ref Array_data data, ref uint capacity, uint count, int size)
    {
        if (count <= capacity)
            return;
        uint grown = Math.Max(count, capacity * 2);
        byte* storage = (byte*)NativeMemory.AllocZeroed(grown, (nuint)size);
        if (data.data != null)
            Buffer.MemoryCopy(data.data, storage, (long)grown * size, (long)capacity * size);
        NativeMemory.Free(data.data);
        data.data = storage;
        capacity = grown;
    }

    internal static Node2* AddNode(Node2* parent, uint nameHash)
    {
        Node2* node = Alloc<Node2>();
        node->name_hash = nameHash;
        node->parent = parent;
        if (parent != null)
        {
            Node2** last = &parent->first_child;
            while (*last != null)
                last = &(*last)->next_sibling;
            *last = node;
        }
        return node;
    }
}

/// <summary>A native UTF-8 string.</summary>
public unsafe struct String
{
    public byte* data;
    public int length;

    internal static String* Allocate(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        String* result = Native.Alloc<String>();
        result->data = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(result->data, bytes.Length));
        result->length = bytes.Length;
        return result;
    }
}

public static unsafe class StringAllocator
{
    private static readonly Dictionary<string, nint> strings = new();

    /// <summary>A native string that lives as long as the program; equal texts share one.</summary>
    public static String* GetMioString(string text)
    {
        lock (strings)
        {
            if (!strings.TryGetValue(text, out nint result))
                strings[text] = result = (nint)String.Allocate(text);
            return (String*)result;
        }
    }

    public static string FromMioString(String text) => Util.MioStringToString(text);
}

public static unsafe class Util
{
    public static string MioStringToString(String text) =>
        text.data == null ? "" : Encoding.UTF8.GetString(text.data, text.length);
}

/// <summary>A native string freed on Dispose.</summary>
public sealed unsafe class TempString(string text) : IDisposable
{
    private String* native = String.Allocate(text);

    public static implicit operator String(TempString text) => *text.native;

    public void Dispose()
    {
        NativeMemory.Free(native->data);
        NativeMemory.Free(native);
        native = null;
    }
}

public enum Language
{
    english,
}

public static class Localization
{
    private static readonly Dictionary<(string, Language), string> strings = new();

    public static void AddString(string key, string text, Language language = Language.english) =>
        strings[(key, language)] = text;

    /// <summary>The English text of a key, or the text itself when it is no key.</summary>
    public static string Translate(string text) =>
        strings.TryGetValue((text, Language.english), out string? found) ? found : text;
}
