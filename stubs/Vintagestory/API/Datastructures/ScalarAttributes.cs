// Stand-in for the game's Vintagestory.API.Datastructures scalar attributes (Float/Int/Bool/String): only what the mod calls.
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public abstract partial class ScalarAttribute<T> : IAttribute
    {
        public T value;

        public object GetValue() => value;
        public abstract IAttribute Clone();
        public string ToJsonToken() => JsonConvert.ToString(value);
        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr) => attr is ScalarAttribute<T> other && Equals(value, other.value);
        public override string ToString() => value?.ToString();
    }

    public partial class FloatAttribute : ScalarAttribute<float>
    {
        public FloatAttribute() { }
        public FloatAttribute(float value) { this.value = value; }
        public override IAttribute Clone() => new FloatAttribute(value);
    }

    public partial class IntAttribute : ScalarAttribute<int>
    {
        public IntAttribute() { }
        public IntAttribute(int value) { this.value = value; }
        public override IAttribute Clone() => new IntAttribute(value);
    }

    public partial class BoolAttribute : ScalarAttribute<bool>
    {
        public BoolAttribute() { }
        public BoolAttribute(bool value) { this.value = value; }
        public override IAttribute Clone() => new BoolAttribute(value);
    }

    public partial class StringAttribute : ScalarAttribute<string>
    {
        public StringAttribute() { }
        public StringAttribute(string value) { this.value = value; }
        public override IAttribute Clone() => new StringAttribute(value);
    }
}
