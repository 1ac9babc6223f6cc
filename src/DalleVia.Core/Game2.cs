/*
 * Supplies game 2's answers to the base Game's overrides: which tile ids are solid or one-way, a
 * wrapping world with no cage, and sky where a taken key was. Each area's layer is read from its
 * own resource, and every cutscene goes through a single CutscenePlayer2.
 */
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
    /// <summary>
    /// Keeps the gate piece's offset from GateTL, so the piece two ids after GateTL opens to the id
    /// two after GateOpenTL; both runs of tiles must be in the same order.
    /// </summary>
    protected override int OpenGateTile(int gate) => Tile2.GateOpenTL + gate - Tile2.GateTL;
    protected override ITileCollision NewCollision() => new TileCollision2();

    private CutscenePlayer2 _scene;

    /// <summary>
    /// ??= builds the player on the first Load only and reuses it after that, so UpdateScene and
    /// SceneFinished need a Load before them.
    /// </summary>
    protected override void LoadScene(string name) =>
        (_scene ??= new CutscenePlayer2(Assets, new SceneHost(this), Strings.TextCount, SetTile)
            { ScaleX = 2 * L.TileW, ScaleY = 2 * L.TileW }).Load(name);
    protected override void UpdateScene() => _scene.Update();
    protected override bool SceneFinished => _scene.Finished;
    /// <summary>
    /// The bubble colour is packed as 0xRRGGBB, because the shifts bind tighter than |: R 0xFF, G
    /// 0x80 and B 0 give 0xFF8000.
    /// </summary>
    protected override SceneView Scene => new(_scene.ActorVisible, _scene.SpriteType, _scene.Frame, _scene.ActorX,
        _scene.ActorY, _scene.TextVisible, _scene.CameraX, _scene.CameraY, _scene.BubbleR << 16 | _scene.BubbleG << 8 | _scene.BubbleB);

    protected override TileLayer LoadLayer(int area)
    {
        var layer = new TileLayer();
        // Area 2, for example, reads the resource "level2".
        layer.LoadLayerV2(new DataReader(Assets.ReadResource("level" + area)));
        return layer;
    }
}
