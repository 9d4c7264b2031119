/*
 * Describes a world as XML-serializable data: scene, physics and space-partition parameters, a
 * semicolon-separated list of material library URLs, and lists of animation, static model, dynamic
 * model and directional light definitions. Saving sorts each list by identifier and writes through
 * XmlSerializer; loading reads through an XmlReader that refuses DTDs. Model definitions share one
 * base with asset URL, render options, transform, collision settings, mesh-part material bindings
 * and an animation data identifier, and dynamic models add gravity, mass and a collision response
 * type. The Get methods find entries by exact identifier, and MeshPartBindingsDefinition.Copy
 * makes an independent copy of a binding list.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BELRAVEL.Content;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Graphics;
using BELRAVEL.Graphics.Materials;
using Microsoft.Xna.Framework;

namespace BELRAVEL.Framework.Worlds
{
    // Root definition of world.
    [XmlRoot("World")]
    public sealed class WorldDefinition
    {
        // Constructor. Allocate collections.
        public WorldDefinition()
        {
            // Each list exists from construction, so lookups and the loops in World work on an
            // empty definition without null checks.
            mAnimationData = new List<AnimationDataDefinition>();
            mStaticModels = new List<StaticModelDefinition>();
            mDynamicModels = new List<DynamicModelDefinition>();
            mDirectionalLights = new List<DirectionalLightDefinition>();
        }

        // Save world definition as XML file.
        public void SaveAsXml(Stream _stream)
        {
            // Sorting is done in place, so saving also reorders the in-memory lists,
            // case-insensitively: identifiers "b", "A", "c" end up as "A", "b", "c".
            mAnimationData.Sort(
                delegate(AnimationDataDefinition left, AnimationDataDefinition right)
                {
                    return string.Compare(left.mIdentifier, right.mIdentifier, System.StringComparison.OrdinalIgnoreCase);
                });
            mStaticModels.Sort(
                delegate(StaticModelDefinition left, StaticModelDefinition right)
                {
                    return string.Compare(left.mIdentifier, right.mIdentifier, System.StringComparison.OrdinalIgnoreCase);
                });
            mDynamicModels.Sort(
                delegate(DynamicModelDefinition left, DynamicModelDefinition right)
                {
                    return string.Compare(left.mIdentifier, right.mIdentifier, System.StringComparison.OrdinalIgnoreCase);
                });
            mDirectionalLights.Sort(
                delegate(DirectionalLightDefinition left, DirectionalLightDefinition right)
                {
                    return string.Compare(left.mIdentifier, right.mIdentifier, System.StringComparison.OrdinalIgnoreCase);
                });

            XmlSerializer serializer = new XmlSerializer(typeof(WorldDefinition));
            serializer.Serialize(_stream, this);
        }

        // Load world definition from XML file.
        public static WorldDefinition LoadFromXml(Stream _stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(WorldDefinition));
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // With DTD processing prohibited, a document containing a DOCTYPE causes an
            // XmlException, and with no resolver nothing outside the stream is fetched.
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(_stream, readerSettings))
            {
                // Malformed or mismatched XML makes Deserialize throw InvalidOperationException;
                // the reader is disposed either way.
                return serializer.Deserialize(reader) as WorldDefinition;
            }
        }

        // Find animation data definition from name.
        public AnimationDataDefinition GetAnimationDataDefinition(string _identifier)
        {
            // Linear scan returning the first match; string.Equals is ordinal and case-sensitive,
            // unlike the sort in SaveAsXml, so "Door" does not find "door".
            for (int iAnimationDataDefinition = 0; iAnimationDataDefinition < mAnimationData.Count; ++iAnimationDataDefinition)
            {
                AnimationDataDefinition animationDataDefinition = mAnimationData[iAnimationDataDefinition];
                if (string.Equals(animationDataDefinition.mIdentifier, _identifier))
                {
                    return animationDataDefinition;
                }
            }

            // Not found.
            throw new KeyNotFoundException(_identifier);
        }

        // Find static model definition from name.
        public StaticModelDefinition GetStaticModelDefinition(string _identifier)
        {
            // Same exact-match scan over static models; no match throws KeyNotFoundException
            // carrying the identifier.
            for (int iStaticModelDefinition = 0; iStaticModelDefinition < mStaticModels.Count; ++iStaticModelDefinition)
            {
                StaticModelDefinition staticModelDefinition = mStaticModels[iStaticModelDefinition];
                if (string.Equals(staticModelDefinition.mIdentifier, _identifier))
                {
                    return staticModelDefinition;
                }
            }

            // Not found.
            throw new KeyNotFoundException(_identifier);
        }

        // Find dynamic model definition from name.
        public DynamicModelDefinition GetDynamicModelDefinition(string _identifier)
        {
            // Same exact-match scan over dynamic models.
            for (int iDynamicModelDefinition = 0; iDynamicModelDefinition < mDynamicModels.Count; ++iDynamicModelDefinition)
            {
                DynamicModelDefinition dynamicModelDefinition = mDynamicModels[iDynamicModelDefinition];
                if (string.Equals(dynamicModelDefinition.mIdentifier, _identifier))
                {
                    return dynamicModelDefinition;
                }
            }

            // Not found.
            throw new KeyNotFoundException(_identifier);
        }

        // Find directional light definition from name.
        public DirectionalLightDefinition GetDirectionalLightDefinition(string _identifier)
        {
            // Same exact-match scan over directional lights.
            for (int iDirectionalLightDefinition = 0; iDirectionalLightDefinition < mDirectionalLights.Count; ++iDirectionalLightDefinition)
            {
                DirectionalLightDefinition directionalLightDefinition = mDirectionalLights[iDirectionalLightDefinition];
                if (string.Equals(directionalLightDefinition.mIdentifier, _identifier))
                {
                    return directionalLightDefinition;
                }
            }

            // Not found.
            throw new KeyNotFoundException(_identifier);
        }

        // To serialize.
        [XmlElement("GraphicsSceneParameters")]
        public GraphicsSceneParams mGraphicsSceneParams;
        [XmlElement("DynamicsSceneParameters")]
        public DynamicsSceneParams mDynamicsSceneParams;
        [XmlElement("SpacePartitionParams")]
        public SpacePartitionParams mSpacePartitionParams;
        /// <summary>
        /// One string holding every URL separated by ';', which World splits before requesting the
        /// libraries.
        /// </summary>
        [XmlElement("MaterialLibraryUrls")]
        public string mMaterialLibraryUrls;
        [XmlElement("AnimationData")]
        public readonly List<AnimationDataDefinition> mAnimationData;
        [XmlElement("StaticModel")]
        public readonly List<StaticModelDefinition> mStaticModels;
        [XmlElement("DynamicModel")]
        public readonly List<DynamicModelDefinition> mDynamicModels;
        [XmlElement("DirectionalLight")]
        public readonly List<DirectionalLightDefinition> mDirectionalLights;
    }

    // Definition of scene directional light source.
    public sealed class DirectionalLightDefinition
    {
        [XmlElement("Identifier")]
        //! Identifier used to access object.
        public string mIdentifier;
        //! Color of light emitted.
        [XmlElement("Color")]
        public Vector3 mColor;
        //! Color of ambient light emitted.
        [XmlElement("AmbientColor")]
        public Vector3 mAmbientColor;
        //! Direction light logically points to (normalized).
        [XmlElement("Position")]
        public Vector3 mPosition;
    }

    // Definition of animation data.
    public sealed class AnimationDataDefinition
    {
        [XmlElement("Identifier")]
        //! Identifier used to access object.
        public string mIdentifier;
        //! Data root.
        [XmlElement("AssetUrl")]
        public string mAssetUrl;
    }

    // Definition of material bindings.
    public sealed class MaterialBindingDefinition
    {
        public MaterialBindingDefinition()
        {
            // MaxInputs only sets the starting capacity; more inputs can be added, but World
            // copies them by index into the array BindMaterial returns, which must be long enough.
            mInputs = new List<Vector4>(MaterialBinding.MaxInputs);
        }

        [XmlElement("MaterialName")]
        //! Name of material to bind.
        public string mMaterialName;
        [XmlElement("Input")]
        //! Material params.
        public readonly List<Vector4> mInputs;
    }

    // Definition of binding materials for mesh parts.
    public sealed class MeshPartBindingsDefinition
    {
        public MeshPartBindingsDefinition()
        {
            // Again only a starting capacity, not a limit on bindings per mesh part.
            mMaterialBindings = new List<MaterialBindingDefinition>(RenderedModel.MaxBindingsPerMeshPart);
        }

        [XmlElement("MeshPartName")]
        //! Mesh part name that bindings apply to.
        public string mMeshPartName;
        [XmlElement("MaterialBinding")]
        //! Material bindings.
        public readonly List<MaterialBindingDefinition> mMaterialBindings;

        // Copy mesh part bindings.
        public static void Copy(List<MeshPartBindingsDefinition> _meshPartBindingsFrom, List<MeshPartBindingsDefinition> _meshPartBindingsTo)
        {
            // The destination is emptied first, so afterwards it holds only the copies.
            _meshPartBindingsTo.Clear();

            foreach (MeshPartBindingsDefinition bindingsFrom in _meshPartBindingsFrom)
            {
                // New binding objects are built for every entry, so later edits to the copy leave
                // the source lists untouched.
                MeshPartBindingsDefinition bindingsTo = new MeshPartBindingsDefinition();

                bindingsTo.mMeshPartName = bindingsFrom.mMeshPartName;

                foreach (MaterialBindingDefinition bindingFrom in bindingsFrom.mMaterialBindings)
                {
                    MaterialBindingDefinition bindingTo = new MaterialBindingDefinition();

                    // Vector4 is a struct, so the input values themselves are copied, not shared.
                    bindingTo.mInputs.AddRange(bindingFrom.mInputs.ToArray());
                    bindingTo.mMaterialName = bindingFrom.mMaterialName;
                    bindingsTo.mMaterialBindings.Add(bindingTo);
                }

                _meshPartBindingsTo.Add(bindingsTo);
            }
        }
    }

    //! Definition of model with bindings.
    public abstract class ModelDefinition
    {
        protected ModelDefinition()
        {
            // Starting capacity only; the list can grow past MaxMeshPartsSupported.
            mMeshPartMaterialBindings = new List<MeshPartBindingsDefinition>(BELRAVELModel.MaxMeshPartsSupported);
        }

        [XmlElement("Identifier")]
        //! Identifier used to access object.
        public string mIdentifier;
        [XmlElement("AssetUrl")]
        //! Url of model asset.
        public string mAssetUrl;
        /// <summary>
        /// Stored as a ushort and cast to the byte-based RenderOptions in World, where 1 is
        /// Visible, 2 is CastShadow and 3 is both.
        /// </summary>
        [XmlElement("RenderOptions")]
        //! Rendering flags.
        public ushort mRenderOptions;
        [XmlElement("Transform")]
        //! Transform in world space.
        public Transform mTransform;
        [XmlElement("MeshPartMaterialBindings")]
        //! Materials to bind to mesh parts.
        public readonly List<MeshPartBindingsDefinition> mMeshPartMaterialBindings;
        [XmlElement("Tag")]
        //! Tag for custom object type.
        public string mTag;
        /// <summary>
        /// Zero means no collidable is created; any other value requires the model asset to contain
        /// a collision polygon.
        /// </summary>
        [XmlElement("CollisionType")]
        //! Collision type of physics body.
        public ushort mCollisionType;
        [XmlElement("CollidesWithTypes")]
        //! Bitmask for collision types that the body interacts with.
        public ushort mCollidesWithTypes;
        /// <summary>
        /// Null or empty means no animation; otherwise it must equal the identifier of animation
        /// data that was stored before this model finished loading.
        /// </summary>
        [XmlElement("AnimationDataIdentifier")]
        //! Identifier of animation data assigned.
        public string mAnimationDataIdentifier;
    }

    // Definition of static model.
    public sealed class StaticModelDefinition : ModelDefinition
    {}

    // Definition of dynamic model.
    public sealed class DynamicModelDefinition : ModelDefinition
    {
        /// <summary>
        /// Passed to AddDynamicObject together with mMass and the transform.
        /// </summary>
        [XmlElement("ApplyGravity")]
        //! Gravity enabled flag.
        public bool mApplyGravity;
        [XmlElement("Mass")]
        //! Mass of dynamic object.
        public float mMass;
        /// <summary>
        /// Read only for dynamic models; static models always get the Block response.
        /// </summary>
        [XmlElement("CollisionResponseType")]
        //! Collision response type. (Dynamic part)
        public CollisionResponseType mCollisionResponseType;
    }
}
