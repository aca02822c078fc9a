/*
 * Bakes Grasshopper geometry channels into the active Rhino document as one undo record and writes
 * a receipt for each channel. Execute converts and offsets every channel's geometry and checks all
 * of it before it reads the document. It then goes through the channels in order. For each one it
 * ensures a marked material and then a marked layer, can delete objects tagged earlier with the
 * same channel id, and adds the geometry plus an optional text label, each tagged with the channel
 * and batch ids. A `mutated` flag is passed by ref into EnsureMaterial and EnsureLayer, and the
 * failure path uses it to decide whether to undo. Layers and materials that exist without the
 * marker are refused, not modified.
 */
using System.Drawing;
using System.IO;
using DaltaLor.Core;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DaltaLor;

internal static class RhinoBakeHostService
{
    /// <summary>
    /// These are user-string keys. The layer and material keys hold "1" on items this code created
    /// or adopted. The two object keys hold the channel id and the per-call batch id, in "D" Guid
    /// format.
    /// </summary>
    private const string LayerMarker = "DaltaLorBakeLayer";
    private const string MaterialMarker = "DaltaLorBakeMaterial";
    private const string ObjectComponentMarker = "DaltaLorBakeComponentId";
    private const string ObjectBatchMarker = "DaltaLorBakeBatchId";

    /// <summary>
    /// Returns one result per channel, in input order. Empty channels, a bad or out-of-range
    /// offset, a failed translation, a channel with no geometry or any invalid item all throw
    /// before the document is touched.
    /// </summary>
    internal static IReadOnlyList<RhinoBakeHostResult> Execute(
        ProjectLayout layout,
        IReadOnlyList<RhinoBakeHostChannel> channels)
    {
        if (channels.Count == 0)
        {
            throw new InvalidDataException("No bake channels were supplied.");
        }

        // Each channel gets its own new BatchId, so two channels in one call never share a batch
        // id. Its colour is parsed once from the normalized hex string.
        var prepared = channels
            .Select(channel => new PreparedChannel(
                channel,
                channel.Geometry.Select(source =>
                {
                    var geometry = ConvertGeometry(source);
                    // The offset is checked inside the per-item lambda, so a channel with no
                    // geometry never reaches this check and is rejected at the empty-geometry test
                    // instead. For example, X = 1,000,000 passes and X = 1,000,000.5 throws.
                    if (!channel.Offset.IsValid ||
                        Math.Abs(channel.Offset.X) > 1_000_000d ||
                        Math.Abs(channel.Offset.Y) > 1_000_000d ||
                        Math.Abs(channel.Offset.Z) > 1_000_000d)
                    {
                        throw new InvalidDataException("Invalid Bake offset.");
                    }
                    // A zero offset skips the transform. A nonzero one is applied in place to the
                    // converted geometry.
                    if (channel.Offset != Vector3d.Zero &&
                        !geometry.Transform(Transform.Translation(channel.Offset)))
                    {
                        throw new InvalidDataException("Bake geometry could not be translated.");
                    }
                    return geometry;
                }).ToArray(),
                ColorTranslator.FromHtml(RhinoBakeContract.NormalizeHexColor(channel.MaterialColor)),
                Guid.NewGuid()))
            .ToArray();
        // Both checks run on the fully prepared list, so a single bad item stops the whole call
        // before any document change.
        if (prepared.Any(channel => channel.Geometry.Count == 0))
        {
            throw new InvalidDataException("Every bake channel needs at least one geometry item.");
        }
        if (prepared.SelectMany(channel => channel.Geometry).Any(item => !item.IsValid))
        {
            throw new InvalidDataException("Every bake item must be valid Rhino geometry.");
        }

        var document = RhinoDoc.ActiveDoc
            ?? throw new InvalidOperationException("No active Rhino document is available.");
        // A returned serial of zero is treated as failure, and no change is attempted without a
        // record.
        var undoId = document.BeginUndoRecord("DaltaLor Agent Bake Scene");
        if (undoId == 0)
        {
            throw new InvalidOperationException("Rhino could not begin an isolated Bake undo record.");
        }

        // This stays false until something is added, modified or deleted. The catch block calls
        // Undo only when it is true, so a failure before any change does not undo whatever the
        // previous record was.
        var mutated = false;
        // Receipts are not written inside the loop. They are written only after every channel has
        // baked, from these collected tuples.
        var results = new List<(PreparedChannel Prepared, string LayerPath, string MaterialName, IReadOnlyList<Guid> Ids)>();
        try
        {
            foreach (var channel in prepared)
            {
                var layerPath = RhinoBakeContract.NormalizeLayerPath(channel.Source.LayerPath);
                var materialName = RhinoBakeContract.NormalizeMaterialName(channel.Source.MaterialName);
                // The material is ensured first because its index becomes the layer's
                // RenderMaterialIndex.
                var materialIndex = EnsureMaterial(document, materialName, channel.Color, channel.Source.Texture, channel.Source.Display, ref mutated);
                var layerIndex = EnsureLayer(document, layerPath, channel.Color, materialIndex, ref mutated);
                // Stale objects are found by comparing their component marker with the channel id,
                // ignoring case. They are deleted before this channel adds anything, so the
                // objects added here are not in the set.
                if (channel.Source.ReplacePrevious)
                {
                    var owner = channel.Source.ChannelId.ToString("D");
                    var stale = document.Objects
                        .Where(item => item.Attributes.GetUserString(ObjectComponentMarker)
                            ?.Equals(owner, StringComparison.OrdinalIgnoreCase) == true)
                        .Select(item => item.Id)
                        .ToArray();
                    if (stale.Length > 0)
                    {
                        document.Objects.Delete(stale, quiet: true);
                        mutated = true;
                    }
                }
                var ids = new List<Guid>(channel.Geometry.Count);
                foreach (var item in channel.Geometry)
                {
                    var attributes = new ObjectAttributes
                    {
                        LayerIndex = layerIndex,
                        MaterialSource = ObjectMaterialSource.MaterialFromLayer,
                        ColorSource = ObjectColorSource.ColorFromLayer,
                        Name = $"DaltaLor {materialName}",
                    };
                    // Only when a display style is given is WireDensity set to -1, which turns off
                    // isocurve display.
                    if (channel.Source.Display is not null)
                    {
                        attributes.WireDensity = -1;
                    }
                    attributes.SetUserString(ObjectComponentMarker, channel.Source.ChannelId.ToString("D"));
                    attributes.SetUserString(ObjectBatchMarker, channel.BatchId.ToString("D"));
                    // Rhino signals refusal with Guid.Empty. The exception goes to the catch
                    // block, which closes the record and undoes the partial bake.
                    var id = document.Objects.Add(item, attributes);
                    if (id == Guid.Empty)
                    {
                        throw new InvalidOperationException("Rhino refused one geometry item.");
                    }
                    mutated = true;
                    ids.Add(id);
                }
                // The label sits below the union of the channel's bounding boxes. Its height is
                // 2.5% of the box diagonal, clamped to the range 0.01 to 5000. For a diagonal of
                // 200, the height is 5 and the text origin is 10 units below Min.Y. A diagonal of
                // 1,000,000 gives 25,000, which is clamped to 5000.
                if (!string.IsNullOrWhiteSpace(channel.Source.LabelText))
                {
                    var bounds = BoundingBox.Empty;
                    foreach (var item in channel.Geometry)
                    {
                        bounds.Union(item.GetBoundingBox(accurate: true));
                    }
                    var height = Math.Max(0.01, Math.Min(5000, bounds.Diagonal.Length * 0.025));
                    using var label = new TextEntity
                    {
                        PlainText = channel.Source.LabelText,
                        TextHeight = height,
                        Plane = new Plane(new Point3d(bounds.Min.X, bounds.Min.Y - (height * 2), bounds.Min.Z), Vector3d.ZAxis),
                    };
                    var labelAttributes = new ObjectAttributes
                    {
                        LayerIndex = layerIndex,
                        Name = channel.Source.LabelText,
                        MaterialSource = ObjectMaterialSource.MaterialFromLayer,
                        ColorSource = ObjectColorSource.ColorFromLayer,
                    };
                    labelAttributes.SetUserString(ObjectComponentMarker, channel.Source.ChannelId.ToString("D"));
                    labelAttributes.SetUserString(ObjectBatchMarker, channel.BatchId.ToString("D"));
                    // The label carries the same markers as the geometry, so a later
                    // ReplacePrevious removes it as well, and its id goes into the receipt.
                    var labelId = document.Objects.AddText(label, labelAttributes);
                    if (labelId == Guid.Empty)
                    {
                        throw new InvalidOperationException("Rhino refused the variant label.");
                    }
                    mutated = true;
                    ids.Add(labelId);
                }
                results.Add((channel, layerPath, materialName, ids));
            }

            // The views are redrawn once, after all channels, not once per object.
            document.Views.Redraw();
            return results.Select(result =>
            {
                // Receipts are written inside the try block, so a failure while writing one also
                // rolls back the whole bake.
                var receiptPath = RhinoBakeContract.WriteReceipt(
                    layout,
                    result.Prepared.Source.ChannelId,
                    result.Prepared.BatchId,
                    result.LayerPath,
                    result.MaterialName,
                    result.Prepared.Source.Texture,
                    result.Ids);
                return new RhinoBakeHostResult(
                    result.Prepared.Source.ChannelId,
                    result.Prepared.BatchId,
                    result.LayerPath,
                    result.MaterialName,
                    result.Ids,
                    receiptPath);
            }).ToArray();
        }
        catch
        {
            // The record must be ended before Undo can act on it. Setting undoId to zero stops the
            // finally block from ending it a second time. If Undo fails, the new exception
            // replaces the original one.
            if (undoId != 0)
            {
                document.EndUndoRecord(undoId);
                undoId = 0;
                if (mutated && !document.Undo())
                {
                    throw new InvalidOperationException(
                        "Bake failed and Rhino could not roll back the partial undo record.");
                }
            }
            throw;
        }
        finally
        {
            // Only the success path reaches this point with a nonzero id, and here it closes the
            // record.
            if (undoId != 0)
            {
                document.EndUndoRecord(undoId);
            }
        }
    }

    /// <summary>
    /// Loads any referenced geometry against the active document, duplicates it and unwraps its
    /// script value. A GeometryBase passes through unchanged, and a Point3d struct is wrapped in a
    /// Point object so it can be added to the document. Any other value, including null, throws
    /// with its type name.
    /// </summary>
    private static GeometryBase ConvertGeometry(IGH_GeometricGoo source)
    {
        source.LoadGeometry(RhinoDoc.ActiveDoc);
        var duplicate = source.DuplicateGeometry();
        var value = duplicate.ScriptVariable();
        return value switch
        {
            GeometryBase geometry => geometry,
            Rhino.Geometry.Point3d point => new Rhino.Geometry.Point(point),
            _ => throw new InvalidDataException($"Unsupported bake geometry type '{value?.GetType().FullName ?? "null"}'."),
        };
    }

    /// <summary>
    /// Finds or creates the layer at a "::"-separated full path and returns its index. For
    /// "A::B::C", the parent "A::B" is created with AddPath if it is missing, and a child named "C"
    /// is added carrying the marker. An existing layer must carry the marker, and it is only
    /// rewritten when its colour or material index differs.
    /// </summary>
    private static int EnsureLayer(
        RhinoDoc document,
        string path,
        Color color,
        int materialIndex,
        ref bool mutated)
    {
        var layerIndex = document.Layers.FindByFullPath(path, -1);
        var created = layerIndex < 0;
        if (created)
        {
            var before = document.Layers.Count;
            var separator = path.LastIndexOf("::", StringComparison.Ordinal);
            var parentIndex = separator < 0 ? -1 : document.Layers.FindByFullPath(path[..separator], -1);
            if (separator >= 0 && parentIndex < 0)
            {
                parentIndex = document.Layers.AddPath(path[..separator], color);
            }
            // Comparing the table count shows whether AddPath created any layers, even when it
            // then reports failure, so the rollback still covers them.
            mutated |= document.Layers.Count != before;
            if (separator >= 0 && parentIndex < 0)
            {
                throw new InvalidOperationException("Rhino could not create the Bake parent layer.");
            }
            using var layer = new Layer
            {
                Name = separator < 0 ? path : path[(separator + 2)..],
                Color = color,
                RenderMaterialIndex = materialIndex,
                ParentLayerId = parentIndex < 0 ? Guid.Empty : document.Layers[parentIndex].Id,
            };
            layer.SetUserString(LayerMarker, "1");
            layerIndex = document.Layers.Add(layer);
            mutated |= layerIndex >= 0;
        }
        if (layerIndex < 0)
        {
            throw new InvalidOperationException($"Rhino could not create layer path '{path}'.");
        }
        // Changes are made on a private copy and reach the table only through Modify.
        using var owned = document.Layers[layerIndex];
        owned.EnsurePrivateCopy();
        // Only pre-existing layers are checked for the marker, because a new layer got it just
        // before it was added.
        if (!created && !string.Equals(owned.GetUserString(LayerMarker), "1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Layer '{path}' already exists but is not owned by DaltaLor.");
        }
        if (!created && (owned.Color.ToArgb() != color.ToArgb() || owned.RenderMaterialIndex != materialIndex))
        {
            owned.Color = color;
            owned.RenderMaterialIndex = materialIndex;
            if (!document.Layers.Modify(owned, layerIndex, quiet: true))
            {
                throw new InvalidOperationException($"Rhino could not update layer '{path}'.");
            }
            mutated = true;
        }
        return layerIndex;
    }

    /// <summary>
    /// Finds a material by name, ignoring deleted entries, or creates one, and returns its index.
    /// An existing material must carry the marker. The colour, transparency (0 when there is no
    /// display style), marker and texture hash are always written, followed by Add or Modify.
    /// Because of this, `mutated` is set even when nothing actually changed.
    /// </summary>
    private static int EnsureMaterial(
        RhinoDoc document,
        string name,
        Color color,
        RhinoBakePreparedTexture? texture,
        StationDisplayStyle? display,
        ref bool mutated)
    {
        var existingIndex = document.Materials.Find(name, ignoreDeleted: true);
        Material material;
        if (existingIndex >= 0)
        {
            material = document.Materials[existingIndex];
            if (!string.Equals(material.GetUserString(MaterialMarker), "1", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Material '{name}' already exists but is not owned by DaltaLor.");
            }
            // Without a texture the owned material is rebuilt, so no bitmap from an earlier bake
            // stays on it.
            if (texture is null) material = new Material { Name = name };
        }
        else
        {
            material = new Material { Name = name };
        }
        material.EnsurePrivateCopy();
        material.DiffuseColor = color;
        material.Transparency = display?.Transparency ?? 0d;
        material.SetUserString(MaterialMarker, "1");
        // With no texture, the stored hash is an empty string.
        material.SetUserString("DaltaLorTextureSha256", texture?.Sha256 ?? string.Empty);
        if (texture is not null && !material.SetBitmapTexture(texture.TexturePath))
        {
            throw new InvalidOperationException("Rhino rejected the validated bitmap texture.");
        }
        if (existingIndex < 0)
        {
            existingIndex = document.Materials.Add(material);
            if (existingIndex < 0)
            {
                throw new InvalidOperationException($"Rhino could not create material '{name}'.");
            }
        }
        else if (!document.Materials.Modify(material, existingIndex, quiet: true))
        {
            throw new InvalidOperationException($"Rhino could not update material '{name}'.");
        }
        mutated = true;
        return existingIndex;
    }

    /// <summary>
    /// Holds one input channel together with its converted and offset geometry, its parsed colour
    /// and its batch id.
    /// </summary>
    private sealed record PreparedChannel(
        RhinoBakeHostChannel Source,
        IReadOnlyList<GeometryBase> Geometry,
        Color Color,
        Guid BatchId);
}
