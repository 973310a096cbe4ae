namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>The three vertex indices of one triangle of an indexed mesh.</summary>
public struct Triangle
{
    public int I0;
    public int I1;
    public int I2;

    public Triangle(int i0, int i1, int i2)
    {
        I0 = i0;
        I1 = i1;
        I2 = i2;
    }
}
