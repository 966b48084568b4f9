/*
 * A rectangle on an image in fractions of the image's width and height, (0,0) top left and (1,1)
 * bottom right, as the reader returns for each card on a photo and as the cropper expects.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>画像内の矩形（画像の幅・高さに対する 0〜1 の割合）。</summary>
public sealed record BoundingBox(double X, double Y, double Width, double Height);
