/*
 * Integration tests that start the engine's game against small Lua scripts written into a fresh
 * temporary folder, run it for one frame or until it exits, and then check what the scripts stored
 * in the Lua state along with window, graphics and audio state. Start is the shared entry: it
 * switches the process working directory, writes the script files, creates the game, keeps it
 * referenced and runs one frame. Tests run one at a time because each changes that process-wide
 * directory. The input test also needs xdotool and a live display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Moon_Engine_2D;
using Xunit;

// One game at a time: each owns the SDL window and the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    // Games stay open until the run ends: MonoGame deletes a disposed game's GL context in the
    // next game's Run loop, after the old window is gone, and Mesa crashes on it.
    static readonly List<clsGame> games = new List<clsGame>();

    // Starts the game as Program.Main does, from a new working folder whose gamedata/engine is
    // the script, and runs one frame (Initialize, LoadContent, one Update and one Draw).
    static clsGame Start(string script, string extra = "")
    {
        // Changing the process-wide current directory makes the relative paths below, and
        // include('gamedata/extra') inside scripts, resolve inside this test's own folder.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory("gamedata");
        File.WriteAllText("gamedata/engine", script);
        // The extra file is written even when empty, so a script can include it whether or not the
        // test supplies one.
        File.WriteAllText("gamedata/extra", extra);
        var game = new clsGame();
        // The game is added to the list before its first frame, so it stays referenced even if
        // that frame throws.
        games.Add(game);
        game.RunOneFrame();
        return game;
    }

    [Fact]
    public void StartRunsTheScriptAndItsHooksInOrder()
    {
        var game = Start(@"log = ''
            for _, name in ipairs({'Initialize', 'LoadContent', 'OnLoad', 'Think', 'OnCls'}) do
              GM[name] = function(self) log = log .. name .. ' ' end
            end");
        // The expected string pins the order in which the engine calls these GM hooks during one
        // frame; each name is appended with a trailing space.
        Assert.Equal("Initialize LoadContent OnLoad Think OnCls ", game.lua["log"]);
    }

    [Fact]
    public void IncludeRunsAnotherScriptFile()
    {
        // The included script must run before the rest of this line, or fromExtra would be nil and
        // the concatenation would fail.
        var game = Start("include('gamedata/extra') seen = fromExtra .. '!'", "fromExtra = 'extra ran'");
        Assert.Equal("extra ran!", game.lua["seen"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WindowTakesTheTitleAndSizeThatTheScriptSets(bool fullscreen)
    {
        // ScreenParam takes height first: the hook gets h = 300 and w = 400, which the back buffer
        // checks below confirm.
        var game = Start(@"
            function GM:OnSetWindowTitle() titled = true end
            function GM:OnScreenParam(h, w) size = h .. 'x' .. w end
            function GM:OnLoad() SetWindowTitle('Test title') ScreenParam(300, 400, " + (fullscreen ? "true" : "false") + ") end");
        Assert.Equal("Test title", game.Window.Title);
        Assert.Equal(true, game.lua["titled"]);
        Assert.Equal("300x400", game.lua["size"]);
        Assert.Equal(fullscreen, game.graphics.IsFullScreen);
        Assert.Equal(300, game.GraphicsDevice.PresentationParameters.BackBufferHeight);
        Assert.Equal(400, game.GraphicsDevice.PresentationParameters.BackBufferWidth);
    }

    [Fact]
    public void SpritesDrawAndClearByTheIdsThatLoadSpriteGave()
    {
        var game = Start(@"log = ''
            function GM:OnloadSprite(path) log = log .. path .. ' ' end
            function GM:OnDraw() log = log .. 'draw ' end
            function GM:OnDrawHUD() log = log .. 'hud ' end
            function GM:OnSpriteRotate(theta) angle = theta end
            function GM:OnLoad() a = loadSprite('sprite') b = loadSprite('sprite') end
            function GM:OnCls() Cls() drawHUD(50, 50, b, 0) drawSprite(100, 100, a, 7) end");
        // Both loads of one path log separately, and OnCls calls drawHUD before drawSprite, so
        // 'hud' precedes 'draw'.
        Assert.Equal("sprite sprite hud draw ", game.lua["log"]);
        Assert.Equal(0.717, Convert.ToDouble(game.lua["angle"]), 3);

        // Drawing into a 200x200 render target lets the test read pixels back; row-major indexing
        // makes pixels[100 * 200 + 100] the point x = 100, y = 100 where sprite b is drawn, while
        // (150, 150) must stay at the cleared black.
        using var target = new RenderTarget2D(game.GraphicsDevice, 200, 200);
        game.GraphicsDevice.SetRenderTarget(target);
        game.lua.DoString("Cls() drawSprite(100, 100, b, 0)");
        game.GraphicsDevice.SetRenderTarget(null);
        var pixels = new Color[200 * 200];
        target.GetData(pixels);
        Assert.Equal(Color.White, pixels[100 * 200 + 100]);
        Assert.Equal(Color.Black, pixels[150 * 200 + 150]);
    }

    [Fact]
    public void SoundsPlayLoopedAndStopByTheIdsThatLoadSoundGave()
    {
        var game = Start(@"log = ''
            function GM:OnloadSound(path, id) log = log .. path .. id .. ' ' end
            function GM:OnPlaySound() log = log .. 'play ' end
            function GM:OnStopSound() log = log .. 'stop ' end
            function GM:OnLoad() a = loadSound('sound') b = loadSound('sound') playSound(b, true) end");
        // Index 1 is b, the second sound loaded; the log's 'sound0 sound1' shows ids start at 0.
        var second = game.sfxi[1];
        Assert.Equal(SoundState.Playing, second.State);
        Assert.True(second.IsLooped);
        Assert.Equal(SoundState.Stopped, game.sfxi[0].State);
        game.lua.DoString("stopSound(b)");
        Assert.Equal(SoundState.Stopped, second.State);
        // Replaying the same instance with false checks that playSound resets looping rather than
        // keeping the earlier true.
        game.lua.DoString("playSound(b, false)");
        Assert.False(second.IsLooped);
        Assert.Equal("sound0 sound1 play stop play ", game.lua["log"]);
    }

    // As a user drives it: xdotool holds keys and the left button over the running window.
    [Fact]
    public void InputSeesHeldKeysButtonsAndThePointer()
    {
        var game = Start(@"SetWindowTitle('input test')
            function GM:Think()
              keys = KeyState('a') .. KeyState('space') .. KeyState('up')
              buttons = MouseKey('left') .. MouseKey('middle')
              local pos = MousePos() at = pos.X .. ',' .. pos.Y
            end");
        // game.Run blocks this thread until Exit, so xdotool drives input from a worker; --sync
        // waits for the titled window, then input stays held for one second while Think keeps
        // sampling.
        var user = Task.Run(() =>
        {
            Xdotool("search --sync --name \"input test\" mousemove --window %1 50 60 keydown a space Up mousedown 1 sleep 1");
            game.Exit();
        });
        game.Run();
        user.Wait();
        // Releasing after the run keeps the held keys and button from leaking into the desktop or
        // later tests.
        Xdotool("keyup a space Up mouseup 1");
        Assert.Equal("111", game.lua["keys"]);
        Assert.Equal("10", game.lua["buttons"]);
        // The '.0' endings show the pointer coordinates reach Lua as floats.
        Assert.Equal("50.0,60.0", game.lua["at"]);
    }

    /// <summary>
    /// Blocks until xdotool finishes; its exit code is not checked.
    /// </summary>
    static void Xdotool(string args) => Process.Start("xdotool", args).WaitForExit();
}
