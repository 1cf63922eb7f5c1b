/*
 * Bundles the settings that describe a wall surface's look into one serializable value, so two
 * styles can be compared and hashed as a single unit. Equality and the hash code both use the same
 * seven fields, so styles that compare equal also hash alike.
 */
using System;

using UnityEngine;


namespace MeldeTia
{
	[Serializable]
	public struct WallSurfaceStyle : IEquatable<WallSurfaceStyle>
	{
		public Material material;
		public Texture baseMap;
		public Texture normalMap;
		public Color color;
		public float metallic;
		public float smoothness;
		public Vector4 baseMapST;

		/// <summary>
		/// With no textures given, this falls back to metallic 0, smoothness 0.5, tiling (1,1) and
		/// zero offset.
		/// </summary>
		public WallSurfaceStyle(Material material, Color color)
		{
			this.material = material;
			this.baseMap = null;
			this.normalMap = null;
			this.color = color;
			this.metallic = 0;
			this.smoothness = 0.5f;
			// Tiling sits in x and y and offset in z and w.
			this.baseMapST = new Vector4(1f, 1f, 0, 0);
		}

		public WallSurfaceStyle(Material material, Texture baseMap, Texture normalMap, Color color, float metallic, float smoothness, Vector4 baseMapST)
		{
			this.material = material;
			this.baseMap = baseMap;
			this.normalMap = normalMap;
			this.color = color;
			this.metallic = metallic;
			this.smoothness = smoothness;
			this.baseMapST = baseMapST;
		}

		public bool Equals(WallSurfaceStyle other)
		{
			// The material and textures match only if they are the same objects, so two distinct
			// materials with identical settings still make different styles.
			return object.ReferenceEquals(material, other.material)
				&& object.ReferenceEquals(baseMap, other.baseMap)
				&& object.ReferenceEquals(normalMap, other.normalMap)
				&& color.Equals(other.color)
				&& metallic.Equals(other.metallic)
				&& smoothness.Equals(other.smoothness)
				&& baseMapST.Equals(other.baseMapST);
		}

		public override bool Equals(object obj)
		{
			if (obj is WallSurfaceStyle)
			{
				return Equals((WallSurfaceStyle)obj);
			}

			return false;
		}

		public override int GetHashCode()
		{
			// Unchecked lets the multiply-by-397 steps wrap on overflow rather than throw; a null
			// texture or material adds 0.
			unchecked
			{
				int hashCode = material != null ? material.GetHashCode() : 0;
				hashCode = (hashCode * 397) ^ (baseMap != null ? baseMap.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (normalMap != null ? normalMap.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ color.GetHashCode();
				hashCode = (hashCode * 397) ^ metallic.GetHashCode();
				hashCode = (hashCode * 397) ^ smoothness.GetHashCode();
				hashCode = (hashCode * 397) ^ baseMapST.GetHashCode();
				return hashCode;
			}
		}
	}
}
