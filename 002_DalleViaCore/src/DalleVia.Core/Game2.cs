namespace DalleVia.Core;

/// <summary>
/// Game 2, "The Storm Master": game 1's engine on a world that wraps both ways, with its own maps
/// (one file an area), collision, tile numbers and gates.
/// </summary>
public class Game2 : Game
{
    public Game2(IAssets assets, IGameHost host, long seed) : base(assets, host, seed) { }

    protected override int Number => 2;
    protected override int[] SolidTiles => [1, 2, 3, 4, 5, Tile2.GateTL, Tile2.GateTR, Tile2.GateBL, Tile2.GateBR];
    protected override int[] OneWayTiles => [Tile2.Cloud, Tile2.Ledge, Tile2.RainbowL, Tile2.RainbowR];
    protected override bool Wraps => true;
    protected override bool HasCage => false;
    protected override int KeyTakenTile => Tile2.Sky;
    protected override int OpenGateTile(int gate) => Tile2.GateOpenTL + gate - Tile2.GateTL;
    protected override ITileCollision NewCollision() => new TileCollision2();

    protected override TileLayer LoadLayer(int area)
    {
        var layer = new TileLayer();
        layer.LoadLayerV2(new DataReader(Assets.ReadResource("level" + area)));
        return layer;
    }
}
