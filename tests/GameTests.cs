using System;
using System.IO;
using Moon_Engine_2D;
using Xunit;

// One game at a time: each owns the SDL window and the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    // Starts the game as Program.Main does, from a new working folder whose gamedata/engine is
    // the script, and runs one frame (Initialize, LoadContent, one Update and one Draw).
    static clsGame Start(string script, string extra = "")
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory("gamedata");
        File.WriteAllText("gamedata/engine", script);
        File.WriteAllText("gamedata/extra", extra);
        var game = new clsGame();
        game.RunOneFrame();
        return game;
    }

    [Fact]
    public void StartRunsTheScriptAndItsHooksInOrder()
    {
        using var game = Start(@"log = ''
            for _, name in ipairs({'Initialize', 'LoadContent', 'OnLoad', 'Think', 'OnCls'}) do
              GM[name] = function(self) log = log .. name .. ' ' end
            end");
        Assert.Equal("LoadContent OnLoad Think OnCls ", game.lua["log"]);
    }

    [Fact]
    public void IncludeRunsAnotherScriptFile()
    {
        using var game = Start("include('gamedata/extra') seen = fromExtra .. '!'", "fromExtra = 'extra ran'");
        Assert.Equal("extra ran!", game.lua["seen"]);
    }
}
