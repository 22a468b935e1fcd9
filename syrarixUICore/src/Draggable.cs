/*
 * Turns a stack panel into a list whose items the user reorders by dragging with the mouse. Items
 * is the source of truth, and OnItemsCollectionChanged mirrors each change into Children. A press
 * records the grabbed item and where it was grabbed. Once the pointer travels past the threshold,
 * the item is hidden and Arrange reserves a gap for it at _dropIndex. The other items glide toward
 * their new slots through StepConvergence, and Draw paints a shadowed ghost under the pointer. On
 * release, EndDrag animates the ghost into the gap, and UpdateAnimation then commits the reorder
 * with Items.Move.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using syrarix.UI.Core.Common;
using SkiaSharp;
using System.Diagnostics;

namespace syrarix.UI.Core
{
	/// <summary>
	/// Children must hold exactly the Items in the same order, since the collection handler indexes
	/// Children by the positions reported for Items.
	/// </summary>
	public class Draggable : StackPanel
	{
		public ObservableCollection<Control> Items { get; } = new ObservableCollection<Control>();

		/// <summary>
		/// Item pressed on mouse down; it stays set through the drag and the drop animation and is
		/// cleared only when the drop finishes or the press ends without a drag.
		/// </summary>
		private Control? _draggedChild = null;
		/// <summary>
		/// Distance along the main axis from the item's leading edge to the grab point, so the
		/// ghost keeps the same spot under the pointer. Example: a press at 130 on an item starting
		/// at 100 gives 30; the pointer later at 200 puts the ghost at 170.
		/// </summary>
		private float _dragOffsetMain;
		private PointF _dragStartPos;
		/// <summary>
		/// True from a press on an item until release or until the pointer travels more than
		/// DragThreshold along the main axis; while true, Arrange and Measure do not treat the item
		/// as dragged.
		/// </summary>
		private bool _potentialDrag;
		private const float DragThreshold = 5.0f;

		// Drag shadow
		private static readonly SKColor _shadowColor = SKColors.Black.WithAlpha(100);
		private const float _shadowDx = 0.0f, _shadowDy = 2.0f, _shadowSigma = 2.0f;
		/// <summary>
		/// Last pointer position in this panel's coordinates, read by RefreshDragState to place the
		/// ghost.
		/// </summary>
		private PointF _currentMousePos;
		/// <summary>
		/// Main-axis size of the item, captured at drag start before it is hidden; sizes the ghost
		/// and the slot used to time the drop.
		/// </summary>
		private float _draggedMainSize;

		// Drag state
		private int _dropIndex = -1;
		/// <summary>
		/// Displayed main-axis positions of the non-dragged items, eased toward _targetPositions;
		/// Arrange uses them instead of the slots only while _isDragging.
		/// </summary>
		private readonly Dictionary<Control, float> _animatedPositions = new Dictionary<Control, float>();
		/// <summary>
		/// Fraction of the remaining distance closed per 60 Hz frame.
		/// </summary>
		private const float ConvergenceSpeed = 0.25f;
		private readonly Stopwatch _convergenceStopwatch = new Stopwatch();
		private const float SnapThreshold = 0.5f;
		/// <summary>
		/// Scratch list reused by each Arrange: the visible children plus the dragged item inserted
		/// at _dropIndex.
		/// </summary>
		private readonly List<Control> _layoutList = new List<Control>();
		private bool _isDragging;
		private bool _isAnimatingDrop;
		private long _dropAnimationStartTicks;
		private float _startDropPos;
		private float _targetDropPos;
		private float _dropAnimationDuration;
		/// <summary>
		/// Main-axis start of the ghost, in the same content coordinates as child Bounds; it
		/// follows the pointer while dragging and the eased path during the drop.
		/// </summary>
		private float _currentGhostPos;
		/// <summary>
		/// Main-axis start of the slot Arrange reserves for the dragged item, which is the drop
		/// animation's target.
		/// </summary>
		private float _gapPos;
		/// <summary>
		/// Main-axis extent of the laid-out items, without padding or trailing spacing; clamps the
		/// ghost in horizontal layouts.
		/// </summary>
		private float _contentMainSize;

		// Cached target positions and sizes from the last Arrange()
		private readonly Dictionary<Control, float> _targetPositions = new Dictionary<Control, float>();
		/// <summary>
		/// These are the slot positions, not the eased ones, so drop index decisions do not depend
		/// on where items are mid-glide.
		/// </summary>
		private readonly Dictionary<Control, float> _targetSizes = new Dictionary<Control, float>();

		// Hysteresis and deadzone to prevent jitter
		private int _lastSwapDirection;
		/// <summary>
		/// Ghost center at the last accepted swap, the reference point for the hysteresis margin.
		/// </summary>
		private float _lastSwapGhostCenter;
		private const float HysteresisMargin = 8.0f;

		/// <summary>
		/// Items is hooked before anything is added, so every item reaches Children through the
		/// collection handler.
		/// </summary>
		public Draggable()
		{
			Padding = new Padding(0f, 2f);
			Items.CollectionChanged += OnItemsCollectionChanged;
			Spacing = 10.0f;
		}

		protected override bool HandlesMouseDown => true;
		protected override bool HandlesMouseUp => true;
		protected override bool HandlesMouseMove => true;

		/// <summary>
		/// Only arms a possible drag; nothing moves until OnMouseMove sees the pointer pass
		/// DragThreshold. Presses during a drop animation arm nothing, leaving the drop in progress
		/// untouched.
		/// </summary>
		protected override void OnMouseDown(MouseEvent e)
		{
			_potentialDrag = false;

			PointF localPoint = e.Location;
			float ancestorScrollOffset = GetAncestorScrollOffset();
			float scrollY = (this.Orientation == Orientation.Vertical) ? VerticalScrollOffset : 0.0f;
			// In vertical layouts the point is shifted by this panel's scroll offset and that of
			// every Panel ancestor before hit testing; horizontal layouts use the raw point.
			PointF scrolledPoint = (this.Orientation == Orientation.Vertical)
				? new PointF(localPoint.X, localPoint.Y + ancestorScrollOffset + scrollY)
				: localPoint;
			Control? hit = HitTest(scrolledPoint);

			Control? directChild = null;
			if (hit != null && hit != this)
			{
				Control? current = hit;
				// Walk up from the deepest hit control to the one whose parent is this panel, so a
				// press on nested content selects the item that contains it; presses on the panel
				// itself or on children not in Items arm nothing.
				while (current != null && current.Parent != this)
				{
					current = current.Parent;
				}
				if (current != null && Items.Contains(current))
				{
					directChild = current;
				}
			}

			if (directChild != null && !_isAnimatingDrop)
			{
				_draggedChild = directChild;
				float mouseMain = (this.Orientation == Orientation.Vertical) ? localPoint.Y + ancestorScrollOffset + scrollY : localPoint.X;
				float childMainPos = (this.Orientation == Orientation.Vertical) ? directChild.Bounds.Y : directChild.Bounds.X;
				_dragOffsetMain = mouseMain - childMainPos;
				_dragStartPos = localPoint;
				_potentialDrag = true;
			}
		}

		protected override void OnMouseMove(MouseEvent e)
		{
			_currentMousePos = e.Location;

			if (_potentialDrag)
			{
				float diffMain = (this.Orientation == Orientation.Vertical)
					? Math.Abs(_currentMousePos.Y - _dragStartPos.Y)
					: Math.Abs(_currentMousePos.X - _dragStartPos.X);
				// Only main-axis travel counts, and it must be strictly above 5 units; cross-axis
				// movement never starts a drag.
				if (diffMain > DragThreshold)
				{
					if (_draggedChild == null)
					{
						_potentialDrag = false;
						return;
					}
					_potentialDrag = false;
					// The size is read before hiding, because hiding removes the item from
					// Arrange's visible list.
					_draggedMainSize = (this.Orientation == Orientation.Vertical) ? _draggedChild.Bounds.Height : _draggedChild.Bounds.Width;
					_draggedChild.Visible = false;
					_isDragging = true;
					this.AnimationManager.Register(this);
					NeedsAnimation?.Invoke();
					// Caches are cleared so targets from an earlier drag are not reused; the first
					// UpdateDropIndex after this falls back to the children's current Bounds.
					_targetPositions.Clear();
					_targetSizes.Clear();
					_animatedPositions.Clear();
					_convergenceStopwatch.Restart();
					// Starting from the item's own index makes the first gap open where the item
					// already was, so the neighbours do not jump.
					_dropIndex = Items.IndexOf(_draggedChild);
					RefreshDragState();
					// Arrange is skipped while the panel has no size, here and wherever the drag
					// code re-lays out.
					if (Bounds.Width > 0 && Bounds.Height > 0)
					{
						Arrange(Bounds);
					}
					MarkDirty();
					CaptureMouse();
				}
			}

			// Each move re-reads the ghost position and steps the glide; UpdateAnimation does the
			// same on each animation tick, so items keep settling while the pointer is still.
			if (_draggedChild != null && _isDragging)
			{
				RefreshDragState();
				StepConvergence();
			}
		}

		/// <summary>
		/// A release without a drag still goes through EndDrag, which takes its no-animation branch
		/// because _potentialDrag is still true.
		/// </summary>
		protected override void OnMouseUp(MouseEvent e)
		{
			if (_draggedChild != null)
			{
				EndDrag();
				ReleaseMouse();
			}
			_potentialDrag = false;
		}

		/// <summary>
		/// The dragged item still counts toward the desired size while hidden, using its last
		/// DesiredSize without re-measuring, so the panel does not shrink during the drag or the
		/// drop animation.
		/// </summary>
		public override void Measure(SizeF availableSize)
		{
			if (!Visible)
			{
				return;
			}
			float width = availableSize.Width - Padding.Left - Padding.Right;
			float height = availableSize.Height - Padding.Top - Padding.Bottom;
			float totalMainSize = 0, maxCrossSize = 0;
			int count = 0;

			foreach (var child in Children)
			{
				bool isDraggedChild = child == _draggedChild && (!_potentialDrag || _isAnimatingDrop);
				if (!child.Visible && !isDraggedChild)
				{
					continue;
				}
				count++;
				float? fixedMain = (this.Orientation == Orientation.Vertical) ? child.FixedHeight : child.FixedWidth;
				// A child with no fixed main size gets unbounded room along the main axis.
				float fixedMainSize = fixedMain ?? float.PositiveInfinity;
				float? fixedCross = (this.Orientation == Orientation.Vertical) ? child.FixedWidth : child.FixedHeight;
				bool isStretch = (this.Orientation == Orientation.Vertical) ? child.HorizontalAlignment == HorizontalAlignment.Stretch : child.VerticalAlignment == VerticalAlignment.Stretch;
				float crossAvail = (this.Orientation == Orientation.Vertical) ? width : height;
				// A fixed cross size caps the offered cross space unless the child stretches.
				if (fixedCross != null && !isStretch)
				{
					crossAvail = Math.Min(fixedCross.Value, crossAvail);
				}
				SizeF childAvail = (this.Orientation == Orientation.Vertical) ? new SizeF(crossAvail, fixedMainSize) : new SizeF(fixedMainSize, crossAvail);

				if (!isDraggedChild)
				{
					child.Measure(childAvail);
				}
				float mainSize = fixedMain.HasValue ? fixedMain.Value : ((this.Orientation == Orientation.Vertical) ? child.DesiredSize.Height : child.DesiredSize.Width);
				totalMainSize += mainSize;
				float crossSize = (this.Orientation == Orientation.Vertical) ? child.DesiredSize.Width : child.DesiredSize.Height;
				if (!isStretch && fixedCross != null)
				{
					crossSize = fixedCross.Value;
				}
				maxCrossSize = Math.Max(maxCrossSize, crossSize);
			}

			// Spacing goes only between items, so three items add two gaps.
			if (count > 1)
			{
				totalMainSize += Spacing * (count - 1);
			}

			if (this.Orientation == Orientation.Vertical)
			{
				// The cross size is capped at the available space; the main size is the uncapped
				// sum.
				DesiredSize = new SizeF(Padding.Left + Math.Min(maxCrossSize, width) + Padding.Right, Padding.Top + totalMainSize + Padding.Bottom);
			}
			else
			{
				DesiredSize = new SizeF(Padding.Left + totalMainSize + Padding.Right, Padding.Top + Math.Min(maxCrossSize, height) + Padding.Bottom);
			}
		}

		/// <summary>
		/// Works in three passes: total the visible items plus the dragged one, work out the
		/// stretch size or alignment offsets, then place each item in order. During a drag, the
		/// dragged item takes a slot at _dropIndex without being arranged. The other items are
		/// drawn at their eased positions, while their slot positions are cached for
		/// UpdateDropIndex and StepConvergence.
		/// </summary>
		public override void Arrange(RectangleF finalRect)
		{
			if (!Visible)
			{
				return;
			}
			Bounds = finalRect;
			float innerWidth = Bounds.Width - Padding.Left - Padding.Right;
			float innerHeight = Bounds.Height - Padding.Top - Padding.Bottom;
			float mainFinalSize = (this.Orientation == Orientation.Horizontal) ? innerWidth : innerHeight;
			float crossFinalSize = (this.Orientation == Orientation.Horizontal) ? innerHeight : innerWidth;
			int visibleCount = 0, stretchCount = 0;
			float maxStretchMainSize = 0, totalNonStretchMainSize = 0, totalChildrenMainSize = 0;

			foreach (var child in Children)
			{
				bool isDraggedChild = child == _draggedChild && (!_potentialDrag || _isAnimatingDrop);
				if (!child.Visible && !isDraggedChild)
				{
					continue;
				}
				visibleCount++;
				float? fixedMain = (this.Orientation == Orientation.Horizontal) ? child.FixedWidth : child.FixedHeight;
				float desiredMainSize = (this.Orientation == Orientation.Horizontal) ? child.DesiredSize.Width : child.DesiredSize.Height;
				float childActualSize = fixedMain.HasValue ? fixedMain.Value : desiredMainSize;
				totalChildrenMainSize += childActualSize;
				bool isStretch = (this.Orientation == Orientation.Horizontal && child.HorizontalAlignment == HorizontalAlignment.Stretch)
				|| (this.Orientation == Orientation.Vertical && child.VerticalAlignment == VerticalAlignment.Stretch);
				if (isStretch)
				{
					stretchCount++;
					maxStretchMainSize = Math.Max(maxStretchMainSize, childActualSize);
				}
				else
				{
					totalNonStretchMainSize += childActualSize;
				}
			}

			float spacingBetween = Spacing, startOffset =
				(this.Orientation == Orientation.Vertical) ? Padding.Top : Padding.Left,
				stretchUnifiedHeight = 0;

			// Every stretch child gets the same main size: the largest stretch size plus an equal
			// share of what is left. Example: 300 available, two stretch children of at most 40,
			// one fixed child of 50 and spacing 10 leave 300 - 70 - 80 = 150, so each stretch
			// child gets 40 + 75 = 115. A negative remainder shrinks them below the largest size.
			if (stretchCount > 0)
			{
				float totalStretchUnified = maxStretchMainSize * stretchCount;
				float totalFixedSpacing = totalNonStretchMainSize + Spacing *
				((visibleCount > 0) ? visibleCount - 1 : 0);
				float remainingSpace = mainFinalSize - totalFixedSpacing - totalStretchUnified;
				float extraPerStretch = (stretchCount > 0) ? remainingSpace / stretchCount : 0;
				stretchUnifiedHeight = maxStretchMainSize + extraPerStretch;
			}
			else if (visibleCount > 0)
			{
				float totalUsed = totalChildrenMainSize;
				float totalWithSpacing = totalUsed + Spacing * (visibleCount - 1);
				switch (this.ChildAlignment)
				{
					case LayoutAlignment.Center:
					startOffset += (mainFinalSize - totalWithSpacing) / 2;
					break;
					case LayoutAlignment.End:
					startOffset += (mainFinalSize - totalWithSpacing); break;
					case LayoutAlignment.SpaceBetween:
					// SpaceBetween spreads all leftover room between items; with a single item it
					// keeps the normal Spacing.
					if (visibleCount > 1)
					{
						spacingBetween = (mainFinalSize - totalUsed) / (visibleCount - 1);
					}
					break;
					case LayoutAlignment.SpaceAround:
					// SpaceAround puts equal gaps before, between and after the items: 240 used of
					// 300 with three items gives 60 / 4 = 15.
					float space = (mainFinalSize - totalUsed) / (visibleCount + 1);
					spacingBetween = space; startOffset += space; break;
				}
			}

			float current = startOffset, lastBottom = 0;
			_layoutList.Clear();
			foreach (Control c in Children)
			{
				if (c.Visible)
				{
					_layoutList.Add(c);
				}
			}

			// Hidden children are left out above, so the dragged item, hidden at drag start, is
			// absent until inserted here; _dropIndex therefore counts only the other items. An
			// index that is negative or past the end inserts nothing.
			if (_draggedChild != null && !_potentialDrag)
			{
				List<Control> list = _layoutList;
				int idx = _dropIndex;
				if (idx >= 0 && idx <= list.Count)
				{
					list.Insert(idx, _draggedChild);
				}
			}

			foreach (Control child in _layoutList)
			{
				if (!child.Visible && child != _draggedChild)
				{
					child.Bounds = RectangleF.Empty;
					continue;
				}
				float? fixedMain = (this.Orientation == Orientation.Horizontal) ? child.FixedWidth : child.FixedHeight;
				float desiredMain = (this.Orientation == Orientation.Horizontal) ? child.DesiredSize.Width : child.DesiredSize.Height;
				float mainSize = fixedMain.HasValue ? fixedMain.Value : desiredMain;
				bool isStretch = (this.Orientation == Orientation.Horizontal && child.HorizontalAlignment == HorizontalAlignment.Stretch) || (this.Orientation == Orientation.Vertical && child.VerticalAlignment == VerticalAlignment.Stretch);
				float childMainSize = (stretchCount > 0 && isStretch) ? stretchUnifiedHeight : mainSize;

				// Dragged child
				if (child == _draggedChild && _draggedChild != null && !_potentialDrag)
				{
					// The dragged item is not arranged; its slot is only recorded for the drop
					// animation and skipped over.
					_gapPos = current;
					current += childMainSize + spacingBetween;
				}
				else
				{
					float childCrossSize = 0;
					float childCrossOffset = 0;
					float? fixedCross = (this.Orientation == Orientation.Horizontal) ? child.FixedHeight : child.FixedWidth;
					float desiredCross = (this.Orientation == Orientation.Horizontal) ? child.DesiredSize.Height : child.DesiredSize.Width;
					childCrossSize = ((this.Orientation == Orientation.Horizontal) ? child.VerticalAlignment == VerticalAlignment.Stretch : child.HorizontalAlignment == HorizontalAlignment.Stretch) ? crossFinalSize : (fixedCross.HasValue ? fixedCross.Value : desiredCross);

					// Slot positions are cached before the eased position is swapped in, so
					// UpdateDropIndex and StepConvergence see where items are going.
					_targetPositions[child] = current;
					_targetSizes[child] = childMainSize;

					float actualPos = current;
					// An item with no eased position yet is placed at its slot.
					if (_isDragging && _animatedPositions.TryGetValue(child, out float animPos))
					{
						actualPos = animPos;
					}

					RectangleF bounds;

					if (this.Orientation == Orientation.Vertical)
					{
						switch (child.HorizontalAlignment)
						{
							case HorizontalAlignment.Center:
							childCrossOffset = (crossFinalSize - childCrossSize) / 2;
							break;
							case HorizontalAlignment.Right:
							childCrossOffset = crossFinalSize - childCrossSize;
							break;
							default:
							childCrossOffset = 0;
							break;
						}
						bounds = new RectangleF(Padding.Left + childCrossOffset, actualPos, childCrossSize, childMainSize);
					}
					else
					{
						switch (child.VerticalAlignment)
						{
							case VerticalAlignment.Center:
							childCrossOffset = (crossFinalSize - childCrossSize) / 2;
							break;
							case VerticalAlignment.Bottom:
							childCrossOffset = crossFinalSize - childCrossSize;
							break;
							default:
							childCrossOffset = 0;
							break;
						}
						bounds = new RectangleF(actualPos, Padding.Top + childCrossOffset, childMainSize, childCrossSize);
					}

					child.Arrange(bounds);
					current += childMainSize + spacingBetween;
					// Vertical layouts track the running main offset, horizontal ones the lowest
					// bottom edge.
					lastBottom = Math.Max(lastBottom, (this.Orientation == Orientation.Horizontal) ? bounds.Bottom : current);
				}
			}

			_layoutList.Clear();
			// Example: three 40-unit items with spacing 10 from offset 2 leave current at 152,
			// giving 152 - 2 - 10 = 140. With no items this comes out as minus the spacing.
			_contentMainSize = current - startOffset - spacingBetween;
			if (this.Orientation == Orientation.Vertical)
			{
				_contentHeight = current - startOffset - spacingBetween; // sum of children heights
			}
			else
			{
				_contentHeight = lastBottom - Padding.Top;
			}

			if (IsScrollable)
			{
				// The scroll offset is pulled back into range after the content size changes, for
				// example when the list gets shorter.
				VerticalScrollOffset = Math.Clamp(VerticalScrollOffset, 0, GetMaxVerticalScroll());
			}
		}

		/// <summary>
		/// Asks for redraws for as long as a drag is active, and for the drop until its time runs
		/// out; the final drop tick commits the reorder.
		/// </summary>
		public override bool UpdateAnimation(float deltaTime)
		{
			bool hadAnimation = base.UpdateAnimation(deltaTime);
			bool needsRedraw = false;

			// During drag: step position convergence
			if (_isDragging)
			{
				RefreshDragState();
				StepConvergence();
				needsRedraw = true;
			}

			// Drop animation
			if (_isAnimatingDrop)
			{
				// Progress is the wall-clock time since EndDrag divided by the duration, clamped
				// to [0, 1], then eased.
				float t = (float)Math.Clamp((Stopwatch.GetTimestamp() - _dropAnimationStartTicks)
					/ (double)Stopwatch.Frequency / _dropAnimationDuration, 0d, 1d);
				float easedT = Helpers.ApplyEasing(t, GetEffectiveEasing());
				_currentGhostPos = _startDropPos + (_targetDropPos - _startDropPos) * easedT;
				bool animating = t < 1f;
				needsRedraw |= animating;
				if (animating)
				{
					MarkDirty();
				}
				else
				{
					_isAnimatingDrop = false;
					// Commit ObservableCollection move here — Arrange() is complete, no layout in progress
					int fromIdx = Items.IndexOf(_draggedChild!);
					if (fromIdx != -1 && _dropIndex != -1)
					{
						Items.Move(fromIdx, _dropIndex);
					}
					if (_draggedChild != null)
					{
						_draggedChild.Visible = true;
					}
					_draggedChild = null;
					_dropIndex = -1;
					NeedsLayout?.Invoke(); // one last fire to sync panel with new collection order
					MarkDirty();
				}
			}

			return needsRedraw || hadAnimation;
		}

		public override void Draw(SKCanvas canvas)
		{
			base.Draw(canvas);
			// The ghost is drawn over the normal children.
			if (_draggedChild != null && (_isDragging || _isAnimatingDrop))
			{
				float scrollY = (this.Orientation == Orientation.Vertical) ? VerticalScrollOffset : 0.0f;
				float ghostPos = _currentGhostPos;
				float mainSize = _draggedMainSize;
				float contentMain = (this.Orientation == Orientation.Vertical) ? _contentHeight : _contentMainSize;
				// The ghost is clamped to the content: with 140 units of content and a 40-unit
				// item, it stays within [0, 100].
				ghostPos = Math.Clamp(ghostPos, 0.0f, Math.Max(0.0f, contentMain - mainSize));
				float drawX, drawY, drawW, drawH;
				if (this.Orientation == Orientation.Vertical)
				{
					drawX = Padding.Left;
					drawY = ghostPos - scrollY;
					drawW = Bounds.Width - Padding.Left - Padding.Right;
					drawH = mainSize;
				}
				else
				{
					drawX = ghostPos - scrollY;
					drawY = Padding.Top;
					drawW = mainSize;
					drawH = Bounds.Height - Padding.Top - Padding.Bottom;
				}
				canvas.Save();
				canvas.Translate(drawX, drawY);

				using var dropShadowEffect = SKImageFilter.CreateDropShadow(_shadowDx, _shadowDy, _shadowSigma, _shadowSigma, _shadowColor);
				using var drawPaint = new SKPaint { ImageFilter = dropShadowEffect };
				canvas.SaveLayer(drawPaint);

				// The hidden item is made visible and moved to the origin only for this call, then
				// restored, so the ghost reuses the item's own drawing while layout still sees it
				// hidden.
				RectangleF origBounds = _draggedChild.Bounds;
				_draggedChild.Visible = true;
				_draggedChild.Bounds = new RectangleF(0.0f, 0.0f, drawW, drawH);
				_draggedChild.Draw(canvas);
				_draggedChild.Bounds = origBounds;
				_draggedChild.Visible = false;

				// The two restores pop the shadow layer and then the first Save with its
				// translation.
				canvas.Restore();
				canvas.Restore();
			}
		}

		/// <summary>
		/// Sums the vertical scroll offset of every Panel ancestor; vertical layouts add this to
		/// pointer positions.
		/// </summary>
		private float GetAncestorScrollOffset()
		{
			float total = 0;
			Control? current = Parent;
			while (current != null)
			{
				if (current is Panel panel)
				{
					total += panel.VerticalScrollOffset;
				}
				current = current.Parent;
			}
			return total;
		}

		/// <summary>
		/// Walks the other items in order using their cached slots. Items before the current drop
		/// index are compared with the ghost's leading edge, the rest with its trailing edge. The
		/// first item whose center lies beyond that edge gives the new index. Example: A at 0, gap
		/// at 50, B at 100, C at 150, each 40 high, index 1. A ghost at 60 (end 100) stops at B,
		/// center 120, so nothing changes. At 85 (end 125) it passes B and stops at C, giving 2.
		/// </summary>
		private void UpdateDropIndex()
		{
			int prevIndex = _dropIndex;
			float ghostStart = _currentGhostPos;
			float ghostEnd = _currentGhostPos + _draggedMainSize;
			float ghostCenter = _currentGhostPos + _draggedMainSize / 2f;

			int newIndex = -1;
			int childIdx = 0;

			foreach (Control child in Children)
			{
				if (child == _draggedChild)
				{
					continue;
				}

				float cSize, cPos;
				if (_targetPositions.TryGetValue(child, out float storedPos) && _targetSizes.TryGetValue(child, out float storedSize))
				{
					cPos = storedPos;
					cSize = storedSize;
				}
				else
				{
					// Fallback for any child without a stored target — may occur transiently
					if (child.Bounds.IsEmpty)
					{
						// Items never laid out are skipped without advancing the index.
						continue;
					}
					bool vertical = this.Orientation == Orientation.Vertical;
					cPos = vertical ? child.Bounds.Y : child.Bounds.X;
					cSize = vertical ? child.Bounds.Height : child.Bounds.Width;
				}

				float childCenter = cPos + cSize / 2f;
				float threshold = (childIdx < prevIndex) ? ghostStart : ghostEnd;
				if (threshold < childCenter)
				{
					newIndex = childIdx;
					break;
				}
				childIdx++;
			}

			// If no item lies beyond the edge, the index is one past the last counted item.
			if (newIndex == -1)
			{
				newIndex = childIdx;
			}

			if (newIndex != prevIndex && prevIndex >= 0)
			{
				// Compute direction of this swap
				int direction = (newIndex > prevIndex) ? 1 : -1;

				// Hysteresis: reject reversal until ghost has moved past the margin
				if (_lastSwapDirection != 0 && direction == -_lastSwapDirection)
				{
					// Check if ghost has moved far enough past the last swap point
					if ((ghostCenter - _lastSwapGhostCenter) * direction < HysteresisMargin)
					{
						return; // too soon to reverse, suppress
					}
				}

				// Example: after a downward swap with the ghost center at 105, an upward swap is
				// refused until the center reaches 97 or less.
				_dropIndex = newIndex;
				_lastSwapDirection = direction;
				_lastSwapGhostCenter = ghostCenter;

				// The layout is rerun at once so the gap moves to the new index.
				if (Bounds.Width > 0 && Bounds.Height > 0)
				{
					Arrange(Bounds);
				}
				MarkDirty();
			}
			else if (prevIndex < 0)
			{
				// Very first assignment — no gap needed yet (ghost hasn't entered list)
				// Set directly without triggering Arrange/gap layout
				_dropIndex = newIndex;
			}
		}

		/// <summary>
		/// Eases every cached item toward its slot by exponential decay scaled by elapsed time,
		/// then re-lays out to show the new positions. At 60 fps, dt is 1/60 and the factor 0.75,
		/// closing a quarter of the gap per frame; at 20 fps the factor is 0.75³ ≈ 0.42.
		/// </summary>
		private void StepConvergence()
		{
			float dt = (float)_convergenceStopwatch.Elapsed.TotalSeconds;
			// The stopwatch restarts right after reading, so each step measures only the time
			// since the previous one, whether it came from a mouse move or an animation tick.
			_convergenceStopwatch.Restart();

			// Clamp dt for pathological/first-frame cases (max ~100ms per step)
			if (dt <= 0 || dt > 0.1f)
			{
				dt = 0.016f; // fallback to ~60fps equivalent
			}

			// Frame-rate-independent exponential decay
			float factor = MathF.Pow(1.0f - ConvergenceSpeed, dt * 60f);

			foreach (var kvp in _targetPositions)
			{
				Control child = kvp.Key;
				if (child == _draggedChild)
				{
					continue;
				}
				float target = kvp.Value;
				// An item seen for the first time starts at its slot, so it appears there without
				// gliding.
				float current = _animatedPositions.TryGetValue(child, out float existing) ? existing : target;
				float next = target + (current - target) * factor;
				// Snap to target when within threshold
				if (MathF.Abs(next - target) < SnapThreshold)
				{
					next = target;
				}
				_animatedPositions[child] = next;
			}
			if (Bounds.Width > 0 && Bounds.Height > 0)
			{
				Arrange(Bounds);
			}
			MarkDirty();
		}

		/// <summary>
		/// Converts the last pointer position to content coordinates the same way OnMouseDown does,
		/// subtracts the grab offset to get the ghost's leading edge, then updates the drop index.
		/// </summary>
		private void RefreshDragState()
		{
			float ancestorScrollOffset = GetAncestorScrollOffset();
			float ownScroll = (this.Orientation == Orientation.Vertical) ? VerticalScrollOffset : 0.0f;
			float mouseMainPos = (this.Orientation == Orientation.Vertical)
				? _currentMousePos.Y + ancestorScrollOffset + ownScroll
				: _currentMousePos.X;
			_currentGhostPos = mouseMainPos - _dragOffsetMain;
			UpdateDropIndex();
		}

		/// <summary>
		/// A drag that started and has a drop index begins the drop animation and leaves the
		/// reorder to UpdateAnimation; a press that never became a drag, or one with no index,
		/// restores the item at once. Both paths reset the drag-tracking state.
		/// </summary>
		private void EndDrag()
		{
			if (_draggedChild != null)
			{
				if (_dropIndex >= 0 && !_potentialDrag)
				{
					// Eased positions are dropped and the layout rerun, so the other items snap to
					// their slots and _gapPos is current before it becomes the target.
					_animatedPositions.Clear();
					if (Bounds.Width > 0 && Bounds.Height > 0)
					{
						Arrange(Bounds);
					}
					MarkDirty();
					_startDropPos = _currentGhostPos;
					_targetDropPos = _gapPos;
					float dist = Math.Abs(_targetDropPos - _startDropPos);
					float baseDuration = GetEffectiveDuration();
					float slotSize = _draggedMainSize + Spacing;
					// Duration scales with the distance in slots, clamped to 15%–100% of the base.
					// Example: base 0.3 s, item 40, spacing 10, so a slot is 50; a 20-unit trip
					// takes 0.3 × 0.4 = 0.12 s, and a 5-unit trip gets the floor of 0.045 s.
					_dropAnimationDuration = baseDuration * Math.Clamp(dist / slotSize, 0.15f, 1f);

					_isAnimatingDrop = true;
					_dropAnimationStartTicks = Stopwatch.GetTimestamp();
					this.AnimationManager.Register(this);
					NeedsAnimation?.Invoke();
					// Do NOT modify Items or _draggedChild here — Arrange() is not complete yet
				}
				else
				{
					// Dropping at original position — restore immediately, no animation
					_draggedChild.Visible = true;
					_animatedPositions.Clear();
					NeedsLayout?.Invoke();
					MarkDirty();
					_dropIndex = -1;
					_draggedChild = null;
				}
				// Clearing _isDragging stops UpdateAnimation from stepping the glide; the drop
				// animation, if any, runs on its own flag.
				_isDragging = false;
				_lastSwapDirection = 0;
				_lastSwapGhostCenter = 0;
				_animatedPositions.Clear();
				_targetPositions.Clear();
				_targetSizes.Clear();
			}
		}

		/// <summary>
		/// Applies each Items change to Children at the same indices, then requests layout and a
		/// redraw.
		/// </summary>
		private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
				for (int i = 0; i < e.NewItems!.Count; i++)
				{
					Control added = (Control)e.NewItems[i]!;
					Children.Insert(e.NewStartingIndex + i, added);
					AttachChild(added);
				}
				break;
				case NotifyCollectionChangedAction.Remove:
				for (int i = 0; i < e.OldItems!.Count; i++)
				{
					Control removed = (Control)e.OldItems[i]!;
					// Removing repeatedly at the same index takes out the contiguous block the
					// event reports, since later children shift down.
					Children.RemoveAt(e.OldStartingIndex);
					removed.SetParent(null);
				}
				NeedsLayout?.Invoke();
				MarkDirty();
				break;
				case NotifyCollectionChangedAction.Replace:
				for (int i = 0; i < e.OldItems!.Count; i++)
				{
					Control oldItem = (Control)e.OldItems[i]!;
					oldItem.SetParent(null);
					Control newItem = (Control)e.NewItems![i]!;
					Children[e.OldStartingIndex + i] = newItem;
					AttachChild(newItem);
				}
				break;
				case NotifyCollectionChangedAction.Move:
				// The block is lifted out first, then reinserted at the new index in its original
				// order.
				int count = e.OldItems!.Count;
				var moved = new List<Control>(count);
				for (int i = 0; i < count; i++)
				{
					moved.Add(Children[e.OldStartingIndex]);
					Children.RemoveAt(e.OldStartingIndex);
				}
				int insertAt = e.NewStartingIndex;
				for (int i = 0; i < count; i++)
				{
					Children.Insert(insertAt + i, moved[i]);
				}
				break;
				case NotifyCollectionChangedAction.Reset:
				// Children are rebuilt from Items; every previous child is detached first,
				// including ones still in Items, which are then reattached.
				foreach (Control child in Children)
				{
					child.SetParent(null);
				}
				Children.Clear();
				foreach (Control item in Items)
				{
					Children.Add(item);
					AttachChild(item);
				}
				break;
			}
			NeedsLayout?.Invoke();
			MarkDirty();
		}

		/// <summary>
		/// Parents the child to this panel and passes down this panel's redraw, animation and
		/// dirty-region handlers, plus its layout, cursor and asset-drag handlers where set, as
		/// they are at this moment.
		/// </summary>
		private void AttachChild(Control child)
		{
			child.SetParent(this);
			child.PropagateAnimationHandlers(NeedsRedraw, NeedsAnimation);
			child.PropagateDirtyRegionHandler(NeedsRedrawRect);
			if (NeedsLayout != null)
			{
				child.PropagateNeedsLayout(NeedsLayout);
			}
			if (CursorChanged != null)
			{
				child.PropagateCursorChanged(CursorChanged);
			}
			if (AssetDragStarted != null)
			{
				child.PropagateAssetDragStarted(AssetDragStarted);
			}
		}

		public override void Dispose()
		{
			// Stops listening to Items and removes the panel from the animation manager before
			// base disposal.
			Items.CollectionChanged -= OnItemsCollectionChanged;
			this.AnimationManager.Unregister(this);
			base.Dispose();
		}
	}
}
