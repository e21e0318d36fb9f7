/*
 * Hosts a Lua-scripted 2D game on the XNA/MonoGame game loop and exposes drawing, sound, input and
 * file-include methods to Lua as global functions. Initialize defines empty hooks on a Lua table
 * GM, registers the C# methods by reflection, sets a 640x480 back buffer, runs gamedata/engine so
 * the script can replace the hooks, and then calls GM:Initialize before base.Initialize triggers
 * LoadContent. Sprites and sounds live in lists, and scripts refer to them by list index. Each
 * frame, Update calls GM:Think and Draw calls GM:OnCls. Each drawSprite or drawHUD call opens and
 * closes its own SpriteBatch pass.
 */
using System;
using static System.Math;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NLua;
using System.Reflection;
namespace Moon_Engine_2D
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The using block disposes the game once Run returns, which happens when the window
            // closes.
            using (var game = new clsGame())
                game.Run();
        }
    }

    public class clsGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Created in the constructor, and resized later by Initialize and ScreenParam.
        /// </summary>
        public GraphicsDeviceManager graphics;
        public SpriteBatch spriteBatch;
        /// <summary>
        /// Set to true in Initialize once the hooks and Lua functions are registered.
        /// </summary>
        public bool isloaded;
        /*Sprite data*/
        public List<Texture2D> sprites = new List<Texture2D>();
        /*SFX*/
        public List<SoundEffect> sfx = new List<SoundEffect>();
        /// <summary>
        /// Runs parallel to sfx: index i in both lists belongs to the same sound, so playSound and
        /// stopSound control the single instance made at load time.
        /// </summary>
        public List<SoundEffectInstance> sfxi = new List<SoundEffectInstance>();


        /// <summary>
        /// This one Lua state holds the GM table and every registered function, and all hooks run
        /// in it.
        /// </summary>
        public Lua lua = new Lua();
        /// <summary>
        /// Attribute that carries a name in FunName.
        /// </summary>
        public class LuaAttr : Attribute
        {
            public string FunName;

            public LuaAttr(string name)
            {
                FunName = name;
            }
        }
        public clsGame()
        {
            graphics = new GraphicsDeviceManager(this);

            this.Content.RootDirectory = "Content";
        }
        protected override void Initialize()
        {
            // GM must exist before its methods are defined. The empty defaults let the C# side
            // call any hook even when the script never defines it.
            lua.DoString("GM = {};");
            lua.DoString(@"function GM:OnCls() end");
            lua.DoString(@"function GM:OnloadSprite() end");
            lua.DoString(@"function GM:OnloadSound() end");
            lua.DoString(@"function GM:OnSetWindowTitle() end");
            lua.DoString(@"function GM:OnScreenParam() end");
            lua.DoString(@"function GM:OnDraw() end");
            lua.DoString(@"function GM:OnDrawHUD() end");
            lua.DoString(@"function GM:LoadContent() end");
            lua.DoString(@"function GM:Initialize() end");
            lua.DoString(@"function GM:UnloadContent() end");
            lua.DoString(@"function GM:Think() end");
            lua.DoString(@"function GM:OnPlaySound() end");
            lua.DoString(@"function GM:OnStopSound() end");
            lua.DoString(@"function GM:OnSpriteRotate() end");
            lua.DoString(@"function GM:OnLoad() end");
            // Each entry maps a Lua global name to a public method on this object. The Lua and C#
            // names differ for include (luainclude) and MouseKey (MouseKeyState).
            RegisterLuaFunction("loadSprite", this, "loadSprite");
            RegisterLuaFunction("loadSound", this, "loadSound");
            RegisterLuaFunction("SetWindowTitle", this, "SetWindowTitle");
            RegisterLuaFunction("ScreenParam", this, "ScreenParam");
            RegisterLuaFunction("Cls", this, "Cls");
            RegisterLuaFunction("drawSprite", this, "drawSprite");
            RegisterLuaFunction("drawHUD", this, "drawHUD");
            RegisterLuaFunction("playSound", this, "playSound");
            RegisterLuaFunction("stopSound", this, "stopSound");
            RegisterLuaFunction("include", this, "luainclude");
            RegisterLuaFunction("KeyState", this, "KeyState");
            RegisterLuaFunction("MouseKey", this, "MouseKeyState");
            RegisterLuaFunction("MousePos", this, "MousePos");
            isloaded = true;
            // The 640x480 default is applied first, so a ScreenParam from the script stands.
            graphics.PreferredBackBufferHeight = 480;
            graphics.PreferredBackBufferWidth = 640;
            graphics.ApplyChanges();
            // The script runs after the empty defaults, so any GM functions it defines replace
            // them.
            lua.DoFile("gamedata/engine"); // base
            lua.DoString("GM:Initialize();");
            // Game.Initialize calls LoadContent, so GM:LoadContent and GM:OnLoad run here.
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            // Runs inside base.Initialize, so it comes after GM:Initialize and after the
            // SpriteBatch exists.
            lua.DoString("GM:LoadContent();");
            /*Call onLoad*/
            lua.DoString("GM:OnLoad();");
        }

        protected override void UnloadContent()
        {
            lua.DoString("GM:UnloadContent();");
        }

        protected override void Update(GameTime gameTime)
        {
            // The script's per-frame logic runs before the base class updates its components.
            lua.DoString("GM:Think();");
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // The C# side neither clears nor draws here. Everything on screen comes from the
            // script's OnCls hook calling Cls, drawSprite or drawHUD.
            lua.DoString("GM:OnCls();");
            base.Draw(gameTime);
        }
        public bool RegisterLuaFunction(string fName, object FromObj, string RealfName)
        {
            // GetMethod looks the method up by name among the public methods of the object's
            // runtime type. The method always returns true.
            lua.RegisterFunction(fName, FromObj, FromObj.GetType().GetMethod(RealfName));
            return true;
        }

        /// <summary>
        /// Returns the list index of the new sprite, the id that drawSprite and drawHUD index by.
        /// </summary>
        public int loadSprite(string path)
        {
            sprites.Add(Content.Load<Texture2D>(path));
            // The hook is called with GM as self and receives only the path, unlike OnloadSound,
            // which also gets the index.
            lua.GetFunction("GM.OnloadSprite").Call(lua["GM"], path);

            return sprites.Count - 1;
        }
        /// <summary>
        /// Returns the list index of the new sound, the id that playSound and stopSound index by.
        /// </summary>
        public int loadSound(string path)
        {
            sfx.Add(Content.Load<SoundEffect>(path));
            // The instance is added at the same index as its SoundEffect, so one sid addresses
            // both lists.
            sfxi.Add(sfx[sfx.Count - 1].CreateInstance());
            lua.GetFunction("GM.OnloadSound").Call(lua["GM"], path, sfx.Count - 1);

            return sfx.Count - 1;
        }
        public string SetWindowTitle(string title)
        {
            Window.Title = title;
            lua.DoString("GM:OnSetWindowTitle();");
            return title;
        }
        public void ScreenParam(int height, int width, bool fullscreen)
        {
            graphics.PreferredBackBufferHeight = height;
            graphics.PreferredBackBufferWidth = width;
            // The hook receives height first and then width, in the same order as this method's
            // parameters.
            lua.DoString("GM:OnScreenParam(" + height.ToString() + "," + width.ToString() + ");");
            // ToggleFullScreen is called only when the current state differs from the request, so
            // the flag sets the mode rather than flipping it.
            if (fullscreen == true)
            {
                if (graphics.IsFullScreen != true)
                {
                    graphics.ToggleFullScreen();
                }
            }
            else
            {
                if (graphics.IsFullScreen == true)
                {
                    graphics.ToggleFullScreen();
                }
            }
            // Applies the new size, and the toggle if there was one, in a single step.
            graphics.ApplyChanges();
        }
        public void Cls()
        {
            GraphicsDevice.Clear(Color.Black);
        }
        public void drawSprite(int x, int y, int sid, int theta)
        {
            // The origin is the sprite's center, so the sprite rotates about its center and that
            // center lands at (x, y).
            Vector2 origin = RotateSprite(theta, x, y, sid);
            spriteBatch.Begin();
            // Theta arrives as a whole number and is used as radians, so a theta of 1 turns the
            // sprite about 57 degrees.
            spriteBatch.Draw(sprites[sid], new Vector2(x, y), null, Color.White, (float)theta, origin, 1f, SpriteEffects.None, 0);
            lua.DoString("GM:OnDraw();");
            spriteBatch.End();
        }
        /// <summary>
        /// Draws exactly like drawSprite but fires OnDrawHUD instead of OnDraw.
        /// </summary>
        public void drawHUD(int x, int y, int sid, int theta)
        {
            Vector2 origin = RotateSprite(theta, x, y, sid);
            spriteBatch.Begin();
            spriteBatch.Draw(sprites[sid], new Vector2(x, y), null, Color.White, (float)theta, origin, 1f, SpriteEffects.None, 0);
            lua.DoString("GM:OnDrawHUD();");
            spriteBatch.End();
        }
        public void playSound(int sid, bool loop)
        {
            // The loop flag sets looping on each call, so a false flag turns it off again.
            sfxi[sid].IsLooped = loop;
            sfxi[sid].Play();
            lua.DoString("GM:OnPlaySound();");
        }
        public void stopSound(int sid)
        {

            sfxi[sid].Stop();
            lua.DoString("GM:OnStopSound();");
        }
        /// <summary>
        /// Returns the texture's half width and half height, computed with integer division; for
        /// example, a 33x20 texture gives (16, 10). The x and y arguments are overwritten, and
        /// theta affects only the value passed to the hook.
        /// </summary>
        public Vector2 RotateSprite(float theta, int x, int y, int sid)
        {
            Vector2 origin = new Vector2(x, y);
            // Wraps the angle into one turn for the hook; for example, 7 becomes about 0.7168.
            theta = theta % MathHelper.TwoPi;
            origin.X = sprites[sid].Width / 2;
            origin.Y = sprites[sid].Height / 2;
            // The invariant culture always writes a dot as the decimal separator, so the generated
            // Lua line parses under any locale.
            lua.DoString("GM:OnSpriteRotate(" + theta.ToString(System.Globalization.CultureInfo.InvariantCulture) + ");");
            return origin;
        }
        public void luainclude(string path)
        {
            lua.LoadFile(path);//Preload the file as done normally with LUA
            lua.DoFile(path);//Do the file, imitate require.
        }
        /// <summary>
        /// Returns 1 or 0 instead of a bool, and 0 when keyName matches no key that is pressed now.
        /// </summary>
        public int KeyState(string keyName)
        {
            bool isDown = false;
            foreach (Keys pressedKey in Keyboard.GetState().GetPressedKeys())
            {
                // Matches the Keys name in any case, e.g. "a" matches Keys.A and "space" Keys.Space.
                if (string.Equals(pressedKey.ToString(), keyName, StringComparison.OrdinalIgnoreCase))
                {
                    isDown = true;
                    break;
                }
            }
            if (isDown == true)
            {
                return 1;
            }
            {
                return 0;
            }
        }
        public int MouseKeyState(string mKey)
        {
            // Only "left" and "right" are recognized, in any case. Any other name returns 0.
            switch (mKey.ToLower())
            {
                case "right":
                    var mousestate = Mouse.GetState();
                    if (mousestate.RightButton == ButtonState.Pressed)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                case "left":
                    if (Mouse.GetState().LeftButton == ButtonState.Pressed)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
            }
            return 0;
        }
        public Vector2 MousePos()
        {
            var mouse = Mouse.GetState();
            // Reads the mouse state at the time of the call and returns its X and Y in a Vector2.
            return new Vector2(mouse.X, mouse.Y);
        }

    }
}
