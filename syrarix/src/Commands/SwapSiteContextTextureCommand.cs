/*
 * Toggles the site texture on terrain objects between a land-use image and a satellite image. It
 * finds objects carrying a syrarixTerrainData user string and reads each one's TextureType from
 * its user dictionary. It then picks the other variant and looks up that variant's file path under
 * TexturePath_ plus the variant name. When the file exists it records the new type and passes the
 * path to TrySafeUpdateMaterial, which rewrites the bitmap texture of the object's own syrarix_
 * material. One redraw and a count message follow the loop.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using System.IO;

namespace syrarix.Commands
{
    public class SwapSiteContextTextureCommand : Command
    {
        public override string EnglishName => "syrarixSwapSiteContextTexture";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var terrainData = doc.Objects.FindByUserString("syrarixTerrainData", "*", false);
            if (terrainData == null || terrainData.Length == 0)
            {
                RhinoApp.WriteLine("No Syrarix terrain meshes found.");
                // Finding no terrain objects is reported but still counts as Success, and no
                // redraw is done.
                return Result.Success;
            }

            int swapped = 0;
            foreach (var obj in terrainData)
            {
                if (obj.Attributes.UserDictionary.ContainsKey("TextureType"))
                {
                    string currentType = obj.Attributes.UserDictionary.GetString("TextureType");
                    // Any value other than LandUse, an unrecognised one included, switches to
                    // LandUse; e.g. Satellite gives newType LandUse and pathKey
                    // TexturePath_LandUse.
                    string newType = currentType == "LandUse" ? "Satellite" : "LandUse";
                    string pathKey = "TexturePath_" + newType;

                    if (obj.Attributes.UserDictionary.ContainsKey(pathKey))
                    {
                        string newPath = obj.Attributes.UserDictionary.GetString(pathKey);
                        if (!string.IsNullOrEmpty(newPath) && File.Exists(newPath))
                        {
                            // The new type is stored before the material is touched and stays
                            // stored whatever TrySafeUpdateMaterial returns; only the swapped
                            // count depends on that result.
                            obj.Attributes.UserDictionary.Set("TextureType", newType);
                            if (TrySafeUpdateMaterial(doc, obj, newPath))
                            {
                                swapped++;
                            }
                        }
                    }
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"Swapped textures on {swapped} objects.");

            return Result.Success;
        }

        /// <summary>
        /// Only edits object-sourced materials whose name starts with syrarix_, so other materials
        /// are never changed; returns true without committing when the texture already points at
        /// the path.
        /// </summary>
        private bool TrySafeUpdateMaterial(RhinoDoc doc, RhinoObject obj, string texturePath)
        {
            if (obj.Attributes.MaterialSource != Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject) return false;

            int matIndex = obj.Attributes.MaterialIndex;
            if (matIndex < 0 || matIndex >= doc.Materials.Count) return false;

            var mat = doc.Materials[matIndex];
            if (!mat.Name.StartsWith("syrarix_", System.StringComparison.OrdinalIgnoreCase)) return false;

            var tex = mat.GetBitmapTexture();
            // A texture already on this path still returns true, so the caller counts the object
            // as swapped.
            if (tex != null && tex.FileName.Equals(texturePath, System.StringComparison.OrdinalIgnoreCase)) return true;

            mat.SetBitmapTexture(texturePath);
            mat.CommitChanges();
            return true;
        }
    }
}
