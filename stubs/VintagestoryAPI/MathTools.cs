// A stand-in of the game's API (Vintagestory.API.MathTools).
namespace Vintagestory.API.MathTools;

public class BlockPos
{
    public int X, Y, Z, dimension;
    public BlockPos(int x, int y, int z, int dim = 0) { X = x; Y = y; Z = z; dimension = dim; }
    public BlockPos Copy() => new(X, Y, Z, dimension);
    public BlockPos DownCopy(int length = 1) => new(X, Y - length, Z, dimension);
    public BlockPos UpCopy(int length = 1) => new(X, Y + length, Z, dimension);
    public BlockPos AddCopy(BlockFacing facing) => new(X + facing.Normali.X, Y + facing.Normali.Y, Z + facing.Normali.Z, dimension);
    public Vec3d ToVec3d() => new(X, Y, Z);
    public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    public override string ToString() => $"{X}, {Y}, {Z}";
}

public class Vec3i(int x, int y, int z) { public int X = x, Y = y, Z = z; }

public class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
    public Vec3d Add(Vec3d a) => Add(a.X, a.Y, a.Z);
    public Vec3d Set(Vec3d pos) { X = pos.X; Y = pos.Y; Z = pos.Z; return this; }
    public float DistanceTo(Vec3d pos) => (float)Math.Sqrt((X - pos.X) * (X - pos.X) + (Y - pos.Y) * (Y - pos.Y) + (Z - pos.Z) * (Z - pos.Z));
    public Vec3d AheadCopy(double offset, float Pitch, float Yaw) =>
        new(X - Math.Cos(Pitch) * Math.Sin(Yaw) * offset, Y + Math.Sin(Pitch) * offset, Z - Math.Cos(Pitch) * Math.Cos(Yaw) * offset);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator *(Vec3d a, double f) => new(a.X * f, a.Y * f, a.Z * f);
    public override string ToString() => $"{X:0.##}, {Y:0.##}, {Z:0.##}";
}

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new("north", 0, 0, -1), EAST = new("east", 1, 0, 0), SOUTH = new("south", 0, 0, 1),
        WEST = new("west", -1, 0, 0), UP = new("up", 0, 1, 0), DOWN = new("down", 0, -1, 0);
    public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];
    public string Code { get; }
    public Vec3i Normali { get; }
    private BlockFacing(string code, int x, int y, int z) { Code = code; Normali = new Vec3i(x, y, z); }
    public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code);
}
