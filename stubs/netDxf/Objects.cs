// Stands in for netDxf (not served): blocks and layouts.
using netDxf.Entities;

namespace netDxf.Blocks
{
    public class Block(string name)
    {
        public string Name { get; } = name;
        public Vector3 Origin { get; set; }
        public List<EntityObject> Entities { get; } = [];
    }
}

namespace netDxf.Objects
{
    public class Layout(string name, Blocks.Block block, bool isPaperSpace)
    {
        public string Name { get; } = name;
        public Blocks.Block AssociatedBlock { get; } = block;
        public bool IsPaperSpace { get; } = isPaperSpace;
        public Vector2 MinLimit { get; set; }
        public Vector2 MaxLimit { get; set; } = new(12, 9);
    }
}
