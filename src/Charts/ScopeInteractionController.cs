/*
 * Builds an OxyPlot controller in which a left press, single or double click, starts a custom pan,
 * and right presses are left unbound. The nested manipulator keeps the press point, the last point
 * and one drag flag per direction, and Started resets all of them for each new press. Calls come
 * in the order Started, then Delta for each move, then Completed on release. A direction starts to
 * pan only after the pointer has moved 4 pixels from the press point along it. Each later move
 * then pans every axis by the step since the previous move.
 */
using System;
using System.Linq;
using OxyPlot;

namespace MelriDor.Charts;

internal static class ScopeInteractionController
{
    public static PlotController Create()
    {
        var controller = new PlotController();

        // Removes the default single and double click bindings of both buttons, so the only press
        // action left is the pan bound below.
        controller.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 1);
        controller.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2);
        controller.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 1);
        controller.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2);

        var leftDown = new DelegatePlotCommand<OxyMouseDownEventArgs>((view, current, args) =>
        {
            // With no model there are no axes to pan, so the press is not handled here.
            if (view.ActualModel == null)
            {
                return;
            }

            current.AddMouseManipulator(view, new ScopePanManipulator(view), args);
        });

        controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 1, leftDown);
        // The double-click press is bound too, so the second click of a quick double click also
        // starts a pan.
        controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, leftDown);

        return controller;
    }

    private sealed class ScopePanManipulator : MouseManipulator
    {
        /// <summary>
        /// Distance in screen units that the pointer must move from the press point before that
        /// direction starts to pan.
        /// </summary>
        private const double DragThreshold = 4.0;
        private ScreenPoint _startPosition;
        private ScreenPoint _previousPosition;
        private bool _isPanning;
        private bool _hasDraggedHorizontally;
        private bool _hasDraggedVertically;

        public ScopePanManipulator(IPlotView view)
            : base(view)
        {
        }

        public override void Started(OxyMouseEventArgs args)
        {
            base.Started(args);

            _startPosition = _previousPosition = args.Position;
            _hasDraggedHorizontally = _hasDraggedVertically = false;
            // Panning is on only if at least one axis allows it; otherwise the tracker, cursor and
            // event are left as they are.
            _isPanning = PlotView.ActualModel?.Axes.Any(axis => axis.IsPanEnabled) == true;
            if (!_isPanning)
            {
                return;
            }

            PlotView.HideTracker();
            View.SetCursorType(CursorType.Pan);
            args.Handled = true;
        }

        public override void Delta(OxyMouseEventArgs args)
        {
            if (!_isPanning || PlotView.ActualModel == null)
            {
                return;
            }

            // With a press at X=100, a move to 102 gives 0; a move to 105 gives 5 and marks the
            // drag as started; a later move to 108 gives 3, the step from 105.
            double deltaX = DragDelta(args.Position.X, _startPosition.X, _previousPosition.X, ref _hasDraggedHorizontally);
            double deltaY = DragDelta(args.Position.Y, _startPosition.Y, _previousPosition.Y, ref _hasDraggedVertically);
            _previousPosition = args.Position;

            // Moves still inside the threshold on both directions cause no pan and no redraw.
            if (deltaX == 0.0 && deltaY == 0.0)
            {
                return;
            }

            PlotView.ActualModel.PanAllAxes(deltaX, deltaY);
            PlotView.InvalidatePlot(false);
            args.Handled = true;
        }

        private static double DragDelta(double position, double start, double previous, ref bool dragging)
        {
            if (dragging)
            {
                return position - previous;
            }

            double candidate = position - start;
            if (Math.Abs(candidate) < DragThreshold)
            {
                return 0.0;
            }

            dragging = true;
            return candidate;
        }

        public override void Completed(OxyMouseEventArgs args)
        {
            base.Completed(args);
            // Only a press that started a pan resets the cursor and marks the release as handled.
            if (!_isPanning)
            {
                return;
            }

            _isPanning = false;
            View.SetCursorType(CursorType.Default);
            args.Handled = true;
        }
    }
}
