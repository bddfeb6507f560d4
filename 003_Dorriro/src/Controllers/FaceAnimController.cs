/*
 * Turns mouse input on a WPF preview grid and on a WinForms PictureBox into one pixel space, the
 * grid's, and uses it to select, move and resize the pasted face by rewriting
 * engine.FacePlayback.Pinning. A click that is not a drag selects or deselects the face by testing
 * the point against pasteFaceRect, which holds fractions of the grid size. Once the face is
 * selected, pressing within 7 pixels of a corner starts a resize about the rectangle's centre, and
 * pressing inside it starts a move. Each drag step rewrites Pinning and sets sizeposChanged;
 * releasing confirms a key frame. The host must set IsEnabled and PasteFaceRect and must apply the
 * cursors that are requested.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Dorriro.Properties;
using FXCoreNET;

namespace Dorriro.Controllers
{
  /// <summary>
  /// Carries the cursor the controller wants shown; the controller never sets a cursor itself and
  /// leaves that to whoever handles CursorChangeRequest.
  /// </summary>
  public class CursorRequestEventArgs : EventArgs
  {
    private Cursor cursor;
    
    public Cursor Cursor { get { return cursor; } }

    public CursorRequestEventArgs(Cursor c)
    {
      cursor = c;
    }
  }

  public class FaceAnimController
  {
    private FXEngine engine;
    private bool mouseDown;
    private bool isMoving;
    private bool isResizing;
    private bool faceSelected;

    private System.Drawing.Point startMousePos;
    /// <summary>
    /// Left, top, right and bottom are fractions of the preview size; every pixel test multiplies
    /// them by preview.Width or preview.Height.
    /// </summary>
    private System.Drawing.RectangleF pasteFaceRect;
    /// <summary>
    /// Centre of pasteFaceRect in grid pixels, fixed when a resize starts, so the size comes from
    /// the distance to this point.
    /// </summary>
    private System.Drawing.PointF refPoint;

    /// <summary>
    /// Pinning position when a move starts; each move step adds the total mouse offset to these
    /// values, so errors do not build up from step to step.
    /// </summary>
    private double startX;
    private double startY;

    public bool IsEnabled { get; set; }
    public EventHandler<CursorRequestEventArgs> CursorChangeRequest;

    /// <summary>
    /// Set by any resize or move step and cleared only by Reset, so it reports whether anything
    /// changed since the last Reset.
    /// </summary>
    private bool sizeposChanged;
    public bool IsSizePosChanged { get { return sizeposChanged; } }
    private Grid preview;
    private System.Windows.Forms.PictureBox picPreview;

    public System.Drawing.RectangleF PasteFaceRect { set { pasteFaceRect = value; } }

    public FaceAnimController(Grid preview, System.Windows.Forms.PictureBox picPreview, FXEngine engine)
    {
      this.preview = preview;
      this.picPreview = picPreview;
      this.engine = engine;


      preview.MouseMove += new System.Windows.Input.MouseEventHandler(preview_MouseMove);
      preview.MouseDown += new System.Windows.Input.MouseButtonEventHandler(preview_MouseDown);
      preview.MouseUp += new System.Windows.Input.MouseButtonEventHandler(preview_MouseUp);

      picPreview.MouseMove += new System.Windows.Forms.MouseEventHandler(picPreview_MouseMove);
      picPreview.MouseDown += new System.Windows.Forms.MouseEventHandler(picPreview_MouseDown);
      picPreview.MouseUp += new System.Windows.Forms.MouseEventHandler(picPreview_MouseUp);
    }

    /// <summary>
    /// Clears only this controller's flags; the face layer's "selected" property is left unchanged.
    /// </summary>
    public void Reset()
    {
      sizeposChanged = false;
      faceSelected = false;
    }

    private void preview_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      System.Windows.Point wp = e.GetPosition(preview);
      // The cast truncates the position to whole grid pixels, the same space the PictureBox
      // handlers map into.
      System.Drawing.Point p = new System.Drawing.Point((int)wp.X, (int)wp.Y);

      HandleMouseMove(p);
    }

    private void preview_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      System.Windows.Point wp = e.GetPosition(preview);
      System.Drawing.Point p = new System.Drawing.Point((int)wp.X, (int)wp.Y);
      System.Diagnostics.Trace.WriteLine("Mouse Down: " + p.X / preview.Width + ", " + p.Y / preview.Height);
      HandleMouseDown(p);
    }

    private void preview_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      System.Windows.Point wp = e.GetPosition(preview);
      System.Drawing.Point p = new System.Drawing.Point((int)wp.X, (int)wp.Y);

      HandleMouseUp(p);
    }

    void picPreview_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      // Scales PictureBox pixels to grid pixels with integer arithmetic, multiplying before
      // dividing: with a 320-wide box and a 640-wide grid, e.X = 101 gives 101 * 640 / 320 = 202.
      // A box of zero width or height throws DivideByZeroException.
      System.Drawing.Point p = new System.Drawing.Point(e.X * (int)preview.Width / picPreview.Width, e.Y * (int)preview.Height / picPreview.Height);
      HandleMouseDown(p);
    }

    void picPreview_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      System.Drawing.Point p = new System.Drawing.Point(e.X * (int)preview.Width / picPreview.Width, e.Y * (int)preview.Height / picPreview.Height);

      HandleMouseMove(p);
    }

    void picPreview_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      System.Drawing.Point p = new System.Drawing.Point(e.X * (int)preview.Width / picPreview.Width, e.Y * (int)preview.Height / picPreview.Height);
      HandleMouseUp(p);
    }

    /// <summary>
    /// Plain Euclidean distance; the Point arguments convert implicitly to PointF.
    /// </summary>
    private double Distance(System.Drawing.PointF pt1, System.Drawing.PointF pt2)
    {
      return Math.Sqrt((pt2.X - pt1.X) * (pt2.X - pt1.X) + (pt2.Y - pt1.Y) * (pt2.Y - pt1.Y));
    }

    private void HandleMouseDown(System.Drawing.Point ptMouse)
    {
      if (!IsEnabled) return;
      // A press does nothing until a previous release has selected the face.
      if (!faceSelected) return;
      mouseDown = true;

      RectangleF rect = pasteFaceRect;

      PointF topLeft = new PointF(rect.Left * (float)preview.Width, rect.Top * (float)preview.Height);
      PointF btmLeft = new PointF(rect.Left * (float)preview.Width, rect.Bottom * (float)preview.Height);
      PointF topRight = new PointF(rect.Right * (float)preview.Width, rect.Top * (float)preview.Height);
      PointF btmRight = new PointF(rect.Right * (float)preview.Width, rect.Bottom * (float)preview.Height);

      isMoving = false;
      isResizing = false;

      // Corners are tested before the interior, so a press within 7 pixels of a corner resizes
      // even when it is also inside the rectangle.
      if (Distance(ptMouse, topLeft) < 7 || Distance(ptMouse, btmLeft) < 7 || Distance(ptMouse, topRight) < 7 || Distance(ptMouse, btmRight) < 7)
      {
        isResizing = true;
        refPoint = new PointF((rect.Left + rect.Right) * 0.5f * (float)preview.Width, (rect.Top + rect.Bottom) * 0.5f * (float)preview.Height);
      }
      else if (ptMouse.X > topLeft.X && ptMouse.Y > topLeft.Y && ptMouse.X < btmRight.X && ptMouse.Y < btmRight.Y)
      {
        isMoving = true;
        startMousePos = ptMouse;
        startX = engine.FacePlayback.Pinning.X;
        startY = engine.FacePlayback.Pinning.Y;
      }

      // EditMode is switched on only when a drag actually starts; a press on empty space leaves it
      // alone.
      if (isResizing || isMoving)
      {
        engine.FacePlayback.EditMode = true;
      }
    }

    private void HandleMouseUp(System.Drawing.Point ptMouse)
    {
      if (!IsEnabled) return;

      // Converts the point to fractions of the grid so it can be compared directly with
      // pasteFaceRect.
      PointF mousePos = new PointF(ptMouse.X / (float)preview.Width, ptMouse.Y / (float)preview.Height);

      // A release that ends a drag only confirms the key frame and does not change the selection;
      // any other release is a click that sets or clears it.
      if (isMoving || isResizing)
      {
        engine.FacePlayback.ConfirmKeyFrame();
      }
      else
      {
        RectangleF rect = pasteFaceRect;
        FXLayer faceLayer = engine.FindLayer("face");

        System.Diagnostics.Trace.WriteLine("mouseUp: " + rect.X + ", " + rect.Y + ", " + rect.Width + ", " + rect.Height);
        System.Diagnostics.Trace.WriteLine("mousePos: " + mousePos.X + ", " + mousePos.Y);

        if (rect.Contains(mousePos))
        {
          System.Diagnostics.Trace.WriteLine("FaceSElected");

          // The "selected" property is written only if a layer named "face" exists, but
          // faceSelected changes either way.
          if (faceLayer != null)
            faceLayer.SetPropValue("selected", 1);
          faceSelected = true;
        }
        else
        {
          System.Diagnostics.Trace.WriteLine("face not selected");

          if (faceLayer != null)
            faceLayer.SetPropValue("selected", 0);
          faceSelected = false;
        }
      }
      // Drag state and EditMode are cleared on every enabled release, whether or not a drag took
      // place.
      mouseDown = false;
      engine.FacePlayback.EditMode = false;

      isMoving = false;
      isResizing = false;
    }

    private void HandleMouseMove(System.Drawing.Point ptMouse)
    {
      if (!IsEnabled) return;
      if (!faceSelected) return;
      // Nothing reacts to hover or drag unless the current face data reports a face.
      if (engine.FacePlayback.CurrentFaceData != null && engine.FacePlayback.CurrentFaceData.hasFace)
      {
        if (!mouseDown)
        {
          RectangleF rect = pasteFaceRect;

          PointF topLeft = new PointF(rect.Left * (float)preview.Width, rect.Top * (float)preview.Height);
          PointF btmLeft = new PointF(rect.Left * (float)preview.Width, rect.Bottom * (float)preview.Height);
          PointF topRight = new PointF(rect.Right * (float)preview.Width, rect.Top * (float)preview.Height);
          PointF btmRight = new PointF(rect.Right * (float)preview.Width, rect.Bottom * (float)preview.Height);

          if (CursorChangeRequest != null)
          {
            // Top-left and bottom-right corners request the NW–SE arrow, the other two the NE–SW
            // arrow, the interior SizeAll and anywhere else Arrow, in that order of priority.
            if (Distance(ptMouse, topLeft) < 7)
              CursorChangeRequest(this, new CursorRequestEventArgs(Cursors.SizeNWSE));
            else if (Distance(ptMouse, btmLeft) < 7)
              CursorChangeRequest(this, new CursorRequestEventArgs(Cursors.SizeNESW));
            else if (Distance(ptMouse, topRight) < 7)
              CursorChangeRequest(this, new CursorRequestEventArgs(Cursors.SizeNESW));
            else if (Distance(ptMouse, btmRight) < 7)
              CursorChangeRequest(this, new CursorRequestEventArgs(Cursors.SizeNWSE));
            else if (ptMouse.X > topLeft.X && ptMouse.Y > topLeft.Y && ptMouse.X < btmRight.X && ptMouse.Y < btmRight.Y)
              CursorChangeRequest(this, new CursorRequestEventArgs(Cursors.SizeAll));
            else
              CursorChangeRequest(this, new CursorRequestEventArgs(Cursors.Arrow));
          }
        }
        else
        {
          if (isResizing)
          {
            double dx = (ptMouse.X - refPoint.X) / preview.Width;
            double dy = (ptMouse.Y - refPoint.Y) / preview.Height;

            // The new height is twice the larger fractional offset from the centre. For example,
            // on a 640x480 grid with the centre at (320,240) and the mouse at (400,330), dx =
            // 0.125 and dy = 0.1875, giving 0.375. The result is floored at 0.05.
            double newHeight = Math.Max(Math.Abs(dx), Math.Abs(dy)) * 2.0;
            if (newHeight < 0.05)
            {
              newHeight = 0.05;
            }

            FacePlaybackEffect faceEffect = engine.FacePlayback;
            // Only the height changes; X and Y are carried over, so the face grows or shrinks
            // around its pinned position.
            faceEffect.Pinning = new PinningData(newHeight, faceEffect.Pinning.X, faceEffect.Pinning.Y);

            sizeposChanged = true;

          }
          else if (isMoving)
          {
            FacePlaybackEffect faceEffect = engine.FacePlayback;
            // Position is the start position plus the fractional mouse offset: starting at X = 0.5
            // and dragging 64 pixels right on a 640-wide grid gives 0.6.
            faceEffect.Pinning = new PinningData(faceEffect.Pinning.Height, startX + (ptMouse.X - startMousePos.X) / preview.Width, startY + (ptMouse.Y - startMousePos.Y) / preview.Height);

            sizeposChanged = true;
          }
        }
      }
    }
  }
}
