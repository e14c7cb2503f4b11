namespace DriverLibrary
{
    /// <summary>
    /// Axis names: the joints of the three arm parts and the arm axes.
    /// </summary>
    public enum AxisType
    {
        Part2OneJoint1, Part2OneJoint2, Part2OneJoint3, Part2OneJoint4, Part2OneJoint5, Part2OneJoint6, Part2OneJoint7, Part2OneJoint8,
        Part2TwoJoint1, Part2TwoJoint2, Part2TwoJoint3, Part2TwoJoint4, Part2TwoJoint5, Part2TwoJoint6, Part2TwoJoint7, Part2TwoJoint8,
        Part2ThreeJoint1, Part2ThreeJoint2, Part2ThreeJoint3, Part2ThreeJoint4, Part2ThreeJoint5, Part2ThreeJoint6, Part2ThreeJoint7, Part2ThreeJoint8,
        Theta, ThetaDeg, ThetaDeg2, ThetaMS, Radial, Radial2, Z, Z2, R, R2, Rho, Omega2, Phi, FrogLeg, FrogLeg2, ElevLift
    }
}
