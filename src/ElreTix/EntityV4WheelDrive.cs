namespace ElreTix
{
    public class EntityV4WheelDrive : EntityDriveable
    {
        /// <summary>
        /// Needs at least four wheels. Example: wheelDir 20 puts wheels 2-3 at -10.
        /// </summary>
        public override void UpdateWheelsSteering()
        {
            // Wheels 0-1 steer with input, wheels 2-3 counter-steer (inverted) at half angle
            wheels[0].wheelC.steerAngle = wheelDir;
            wheels[1].wheelC.steerAngle = wheelDir;

            float steer = wheelDir * -0.5f;
            wheels[2].wheelC.steerAngle = steer;
            wheels[3].wheelC.steerAngle = steer;
        }
	}
}
