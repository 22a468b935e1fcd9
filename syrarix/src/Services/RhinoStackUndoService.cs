/*
 * Connects a modifier stack to Rhino's undo system by storing serialized stack snapshots as custom
 * undo events. Attach binds the stack and looks up the registered terrain element that owns it,
 * and that element's id travels with each snapshot. RecordUndo opens an undo record, attaches the
 * snapshot and closes the record. OnUndo finds the live stack for the stored id, pushes the
 * current state as the opposite event, then restores the snapshot.
 */
using System;
using syrarix.Core.ModifierStack;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.SceneGeneration;
using Rhino;
using Rhino.Commands;

namespace syrarix.Services
{
    public class RhinoStackUndoService : IStackUndoService
    {
        IModifierStack _stack;

        public Guid MeshId { get; set; } = Guid.Empty;

        public void Attach(IModifierStack stack)
        {
            _stack = stack;
            // Reset before the lookup, so a stack that no terrain element owns keeps the empty id.
            MeshId = Guid.Empty;

            SceneElementManager sceneElements = SyrarixData.SceneElementManager;

            if (stack == null || sceneElements == null)
            {
                return;
            }

            foreach (Guid elementId in sceneElements.RegisteredElementIds)
            {
                // Matches by reference identity, so only the element holding this exact stack
                // instance counts, and the first match wins.
                if (ReferenceEquals(sceneElements.GetElement<TerrainElement>(elementId)?.Stack, stack))
                {
                    MeshId = elementId;
                    break;
                }
            }
        }

        public void RecordUndo(string description)
        {
            if (_stack == null)
            {
                return;
            }

            // Snapshots the stack as it is now, and that is the state undo later restores.
            RecordUndo(description, _stack.SerializeStack());
        }

        public void RecordUndo(string description, string stateJson)
        {
            if (_stack == null)
            {
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;

            if (doc == null)
            {
                return;
            }

            uint recordSerialNumber = doc.BeginUndoRecord(description);

            // A zero serial number means no record was opened, so nothing is added or closed.
            if (recordSerialNumber == 0)
            {
                return;
            }

            UndoPayload payload = new UndoPayload(MeshId, stateJson);

            doc.AddCustomUndoEvent(description, OnUndo, payload);
            doc.EndUndoRecord(recordSerialNumber);
        }

        private void OnUndo(object sender, CustomUndoEventArgs e)
        {
            if (e.Tag is UndoPayload payload)
            {
                TerrainElement liveElement = SyrarixData.SceneElementManager?.GetElement<TerrainElement>(payload.MeshId);
                // Prefers the stack of the element still registered under the stored id. The
                // attached stack is used only when the snapshot carries the empty id, so a
                // snapshot whose element has since gone is dropped.
                IModifierStack targetStack = liveElement?.Stack ?? (payload.MeshId == Guid.Empty ? _stack : null);

                if (targetStack == null)
                {
                    return;
                }

                string redoJson = targetStack.SerializeStack();
                UndoPayload redoPayload = new UndoPayload(payload.MeshId, redoJson);

                // Push onto Rhino's redo stack before restoring, so that the redo event captures
                // the state we are about to replace.
                e.Document.AddCustomUndoEvent(e.ActionDescription, OnUndo, redoPayload);

                targetStack.RestoreStack(payload.StackJson);
            }
        }

        private class UndoPayload
        {
            public Guid MeshId { get; }
            public string StackJson { get; }

            public UndoPayload(Guid meshId, string stackJson)
            {
                MeshId = meshId;
                StackJson = stackJson;
            }
        }
    }
}
