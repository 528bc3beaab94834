/*
 * Shows a borderless, topmost window that mirrors a chosen region (Sel) of another window (Src)
 * through a handle that Win.Register returns once the form is shown, and releases it when the form
 * closes. Fit sends Sel and the client size to that handle, and it runs on every resize, on
 * reselect and whenever the source's state changes. A one-second timer calls Check, which sets the
 * why message when the source is gone or minimized. Mouse gestures move, resize, zoom and change
 * opacity, and drags and wheel changes end in app.SaveAll.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ZenreRel
{
    class Peek : Form
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h,int i);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h,int i,int v);
        /// <summary>
        /// WS_EX_TOOLWINDOW keeps this borderless window out of the taskbar and Alt+Tab list.
        /// </summary>
        protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=Win.WS_EX_TOOLWINDOW;return p;}}
        public readonly WinInfo Src;
        public Box Sel;
        /// <summary>
        /// True while clicks pass through to windows below; set by SetThrough and written out by
        /// ToSaved.
        /// </summary>
        public bool Through;
        /// <summary>
        /// Zero before Shown and after FormClosed, and Fit does nothing while it is zero.
        /// </summary>
        IntPtr thumb;
        readonly App app;
        readonly Timer watch=new Timer{Interval=1000};
        /// <summary>
        /// Empty while the source is visible; otherwise the text painted in place of the image, and
        /// a non-empty value makes a click try to restore the source.
        /// </summary>
        string why="";
        /// <summary>
        /// Cursor and bounds are captured at MouseDown so each MouseMove applies the total offset
        /// from the start rather than an increment.
        /// </summary>
        Point down;Box downBox;bool moving;
        bool hover;
        /// <summary>
        /// A 22-pixel square 4 px from the top-right corner; a 300-wide window puts it at X 274 to
        /// 296.
        /// </summary>
        Rectangle CloseBox{get{return new Rectangle(Width-26,4,22,22);}}
        /// <summary>
        /// Both X and Y must exceed Width-18 and Height-18, giving a 17x17 area in the bottom-right
        /// corner.
        /// </summary>
        bool Grip(Point p){return p.X>Width-18&&p.Y>Height-18;}
        public Peek(App app,WinInfo src,Box sel,Box win,int opacity,bool through)
        {
            this.app=app;Src=src;Sel=sel;Through=through;
            FormBorderStyle=FormBorderStyle.None;TopMost=true;ShowInTaskbar=false;
            StartPosition=FormStartPosition.Manual;
            BackColor=Color.FromArgb(30,26,22);                 // 映らないあいだの下地
            Bounds=new Rectangle(win.X,win.Y,win.W,win.H);      // 大きさ・置き場は教えられたまま
            // opacity arrives as a percentage, so 85 gives 0.85.
            Opacity=opacity/100.0;
            Text="ネコ小窓 - "+Src.Title;
            DoubleBuffered=true;
            ContextMenuStrip=BuildMenu();
            MouseEnter+=(o,e)=>{hover=true;Invalidate();};
            // Hover is cleared only if the cursor is really outside the client area.
            MouseLeave+=(o,e)=>{if(!ClientRectangle.Contains(PointToClient(Cursor.Position))){hover=false;Invalidate();}};
            MouseClick+=(o,e)=>
            {
                // A click that ends a drag is ignored, so moving the window never closes it or
                // restores the source.
                if(e.Button!=MouseButtons.Left||moving)return;
                if(CloseBox.Contains(e.Location)){Close();app.SaveAll();return;}
                if(why!=""&&Win.IsWindow(Src.H))Win.Restore(Src.H);// 片づけられた窓だけは、起こしてあげると映る
            };
            MouseDown+=(o,e)=>
            {
                moving=false;// 前のドラッグの分は、✕ を押した時にも消す
                if(e.Button!=MouseButtons.Left||CloseBox.Contains(e.Location))return;
                down=Cursor.Position;downBox=new Box(Left,Top,Width,Height);
            };
            MouseMove+=(o,e)=>
            {
                if(e.Button!=MouseButtons.Left)
                {
                    // The cursor chosen while hovering also decides, once the button is down,
                    // whether the drag resizes or moves.
                    Cursor=CloseBox.Contains(e.Location)?Cursors.Hand:Grip(e.Location)?Cursors.SizeNWSE:Cursors.SizeAll;
                    return;
                }
                // Offsets use screen coordinates because the form itself moves during the drag,
                // which would shift e.Location.
                var c=Cursor.Position;int dx=c.X-down.X,dy=c.Y-down.Y;
                // dx=2, dy=1 sums to 3 and is ignored; once moving is set, every later move
                // applies.
                if(!moving&&Math.Abs(dx)+Math.Abs(dy)<4)return;// 震えた分は動いたことにしない
                moving=true;
                // 右下の角は「映る大きさ」。選んだ所の縦横の比は変えない
                if(Cursor==Cursors.SizeNWSE){var b=Logic.KeepAspect(new Box(downBox.X,downBox.Y,Math.Max(Logic.MIN,downBox.W+dx),downBox.H),(double)Sel.W/Sel.H,true);Size=new Size(b.W,b.H);}
                else Location=new Point(downBox.X+dx,downBox.Y+dy);
            };
            // Saves only after a real drag, not after a plain click.
            MouseUp+=(o,e)=>{if(moving)app.SaveAll();};
            MouseDoubleClick+=(o,e)=>{if(e.Button==MouseButtons.Left)Win.Activate(Src.H);};
            MouseWheel+=(o,e)=>
            {
                // Opacity becomes a whole percentage, Logic.StepOpacity steps it by one unit in
                // the wheel's direction, and it is converted back.
                if((ModifierKeys&Keys.Control)!=0)Opacity=Logic.StepOpacity((int)Math.Round(Opacity*100),e.Delta>0?1:-1)/100.0;
                else
                {
                    var wa=Screen.FromControl(this).WorkingArea;
                    // Scaling by 1.1 or its inverse means one notch up and one down return about
                    // the same size.
                    var r=Logic.Zoom(new Box(Left,Top,Width,Height),e.Delta>0?1.1:1/1.1,wa.Width,wa.Height);
                    Bounds=new Rectangle(r.X,r.Y,r.W,r.H);
                }
                app.SaveAll();
            };
            Resize+=(o,e)=>{Fit();Invalidate();};
            Paint+=(o,e)=>
            {
                using(var pen=new Pen(Color.FromArgb(245,158,11),2)) e.Graphics.DrawRectangle(pen,1,1,Width-2,Height-2);
                if(hover)
                {
                    var cb=CloseBox;
                    using(var b=new SolidBrush(Color.FromArgb(200,40,34,30)))e.Graphics.FillEllipse(b,cb);
                    TextRenderer.DrawText(e.Graphics,"✕",Font,cb,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                }
                if(why!="")
                {
                    using(var f=new Font("Yu Gothic UI",9))
                    TextRenderer.DrawText(e.Graphics,why,f,ClientRectangle,Color.White,
                        TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
                }
                else using(var g=new SolidBrush(Color.FromArgb(120,245,158,11)))
                    e.Graphics.FillPolygon(g,new[]{new Point(Width-12,Height-2),new Point(Width-2,Height-12),new Point(Width-2,Height-2)});
            };
            watch.Tick+=(o,e)=>Check();
            // Registering needs the form's Handle, so it happens here; through-mode is applied
            // here too because SetThrough edits the window's extended style.
            Shown+=(o,e)=>{thumb=Win.Register(Handle,Src.H);Fit();watch.Start();if(Through)SetThrough(true);};
            // Zeroing thumb makes any later Fit return early.
            FormClosed+=(o,e)=>{watch.Stop();Win.Unregister(thumb);thumb=IntPtr.Zero;};
        }
        /// <summary>もとの窓の様子を見て、変わったときだけ映し直す</summary>
        void Check()
        {
            var gone=!Win.IsWindow(Src.H);
            var min=!gone&&Win.IsIconic(Src.H);
            var w=Logic.Why(gone,min);
            // Fit and repaint run only when the message changes, such as visible to minimized, and
            // Fit passes why=="" to Win.Update.
            if(w!=why){why=w;Fit();Invalidate();}
            // Polling stops for a gone source but continues for a minimized one, so restoring it
            // clears the message within a second.
            if(gone)watch.Stop();
        }
        public void Fit()
        {
            // Resize fires while the constructor sets Bounds, before any handle exists.
            if(thumb==IntPtr.Zero)return;
            Win.Update(thumb,Win.ToThumb(Src.H,thumb,Sel),ClientSize,why=="");
        }
        ContextMenuStrip BuildMenu()
        {
            var m=new ContextMenuStrip();
            m.Items.Add("元の窓へ（ダブルクリック）",null,(o,e)=>Win.Activate(Src.H));
            m.Items.Add("映す所を選び直す",null,(o,e)=>app.Repick(this));
            var op=new ToolStripMenuItem("透明さ（Ctrl+ホイール）");
            // Each entry captures its own p; 100 is labelled as opaque and the rest show the
            // leftover percentage, so 70 shows 30%.
            foreach(int p in new[]{100,85,70,55,40})op.DropDownItems.Add(p==100?"透明にしない":(100-p)+"% 透ける",null,(o,e)=>{Opacity=p/100.0;app.SaveAll();});
            m.Items.Add(op);
            m.Items.Add("クリックを後ろの窓へ通す（戻すのはトレイのネコから）",null,(o,e)=>
            {
                SetThrough(true);app.SaveAll();
                app.Tip("クリックを通すようにしました。戻すのはトレイのネコ →「"+Logic.Short(Src.Title,20)+"」");
            });
            m.Items.Add("大きさを元に（映す所と同じ）",null,(o,e)=>
            {
                var wa=Screen.FromControl(this).WorkingArea;
                // Uses the same size rule as Reselect, taken from Sel and the working area.
                var b=Logic.FirstSize(Sel,wa.Width,wa.Height);
                Size=new Size(b.W,b.H);app.SaveAll();
            });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("この小窓を閉じる",null,(o,e)=>{Close();app.SaveAll();});
            return m;
        }
        // WS_EX_LAYERED|WS_EX_TRANSPARENT。クリックを下の窓へ落とす
        public void SetThrough(bool on)
        {
            Through=on;
            int ex=GetWindowLong(Handle,Win.GWL_EXSTYLE);
            // Turning on adds WS_EX_TRANSPARENT and WS_EX_LAYERED; turning off
            // clears only WS_EX_TRANSPARENT, so the layered style that Opacity relies on stays.
            ex=on?ex|0x20|0x80000:ex&~0x20;
            SetWindowLong(Handle,Win.GWL_EXSTYLE,ex);
            if(on&&Opacity>0.85)Opacity=0.85;// 素通しが透けるだけだと、元の窓が何かわからない
        }
        public Saved ToSaved()
        {
            // Opacity is stored as a rounded percentage, so 0.849 becomes 85.
            return new Saved{Exe=Src.Exe,Title=Src.Title,Src=Sel,
                Win=new Box(Left,Top,Width,Height),Opacity=(int)Math.Round(Opacity*100),Through=Through};
        }
        /// <summary>映す所を選び直したら大きさも立て直す。今の大きさのまま詰めると歪む</summary>
        public void Reselect(Box sel)
        {
            Sel=sel;
            var wa=Screen.FromControl(this).WorkingArea;
            var b=Logic.FirstSize(sel,wa.Width,wa.Height);
            Size=new Size(b.W,b.H);
            // Clearing why lets Fit show the new region at once.
            why="";Fit();Invalidate();
        }
    }
}
