/*
 * Tests JointFirm, which tightens joint projection, raises solver iterations and sets each joint's
 * mass scales against the heaviest piece joined to it. Piece and Join build bare bodies and
 * joints. Kept reads JointFirm's private joint list by reflection, so the tests can see when
 * entries are dropped on a physics step or a level load.
 */
using System.Collections;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Tools;
using Xunit;

namespace ValvaRel.Tests;

public class JointFirmTest : GameTest
{
    private static Rigidbody Piece(float mass)
    {
        Rigidbody piece = new GameObject("Piece").AddComponent<Rigidbody>();
        piece.mass = mass;
        return piece;
    }

    private static ConfigurableJoint Join(Rigidbody piece, Rigidbody to)
    {
        ConfigurableJoint joint = piece.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = to;
        return joint;
    }

    private static int Kept => Field<IList>(typeof(JointFirm), "joints").Count;

    [Fact]
    public void AJointAddedIsMadeFirmAndBalancedByTheHeaviestPiece()
    {
        Rigidbody log = Piece(40f), board = Piece(2f), nail = Piece(0.01f), dock = Piece(1f);
        dock.isKinematic = true;
        log.solverIterations = 50;
        ConfigurableJoint boardToLog = Join(board, log), nailToBoard = Join(nail, board), logToDock = Join(log, dock);
        nailToBoard.projectionMode = JointProjectionMode.PositionAndRotation;   // loose: 0.1 m and 180 degrees
        JointFirm.Add(boardToLog);
        JointFirm.Add(nailToBoard);
        JointFirm.Add(logToDock, project: false);

        // The test expects boardToLog to go from None to 0.005 m and 1 degree. nailToBoard, set
        // loose beforehand, is expected at 0.01 m and 2 degrees. logToDock, added with project
        // false, keeps Unity's defaults.
        Assert.Equal((JointProjectionMode.PositionAndRotation, 0.005f, 1f), (boardToLog.projectionMode, boardToLog.projectionDistance, boardToLog.projectionAngle));
        Assert.Equal((0.01f, 2f), (nailToBoard.projectionDistance, nailToBoard.projectionAngle));
        Assert.Equal((JointProjectionMode.None, 0.1f, 180f), (logToDock.projectionMode, logToDock.projectionDistance, logToDock.projectionAngle));
        // The log keeps the 50 set above, while the nail is raised to 30 position and 10 velocity
        // iterations.
        Assert.Equal((50, 10, 30, 10), (log.solverIterations, log.solverVelocityIterations, nail.solverIterations, nail.solverVelocityIterations));
        // Each scale is that body's mass over the heaviest piece's, 40 here. The board gives 2 /
        // 40 = 0.05 and the log 40 / 40 = 1. The nail's 0.01 / 40 = 0.00025 falls under the floor,
        // and its board gives 2 / 40 = 0.05.
        Assert.Equal((0.05f, 1f), (boardToLog.massScale, boardToLog.connectedMassScale));
        Assert.Equal((0.002f, 0.05f), (nailToBoard.massScale, nailToBoard.connectedMassScale));   // no less than 1/500
        Assert.Equal((1f, 1f), (logToDock.massScale, logToDock.connectedMassScale));
    }

    [Fact]
    public void EachPhysicsStepRebalancesAndDropsGoneJointsUntilTheLevelIsUnloaded()
    {
        Rigidbody log = Piece(40f), board = Piece(2f), nail = Piece(0.01f);
        ConfigurableJoint boardToLog = Join(board, log), nailToBoard = Join(nail, board);
        JointFirm.Add(boardToLog);
        JointFirm.Add(nailToBoard);

        // With the log lowered to 4, the next physics step must give the board 2 / 4 = 0.5.
        log.mass = 4f;
        Host.Run(Host.Step);
        Assert.Equal(0.5f, boardToLog.massScale);
        Object.Destroy(boardToLog);
        Host.Run(Host.Step);
        Assert.Equal(1, Kept);
        // The nail gives 0.01 / 2 = 0.005, and the board gives 2 / 2 = 1.
        Assert.Equal((0.005f, 1f), (nailToBoard.massScale, nailToBoard.connectedMassScale));   // the board is the heaviest left
        Host.Load();
        Assert.Equal(0, Kept);
    }

    [Fact]
    public void BoostSquareAndTwist()
    {
        ConfigurableJoint joint = Piece(1f).gameObject.AddComponent<ConfigurableJoint>();
        joint.massScale = 0.05f;
        // Boost is the inverse of massScale: 1 / 0.05 = 20. A zero scale gives 1 instead of a
        // division by zero.
        Assert.Equal(20f, JointFirm.Boost(joint), 3);
        joint.massScale = 0f;
        Assert.Equal(1f, JointFirm.Boost(joint));

        Assert.True(Vector3.Distance(Vector3.up, JointFirm.Square(Vector3.right * 3f)) < 1e-5f);
        Assert.True(Vector3.Distance(Vector3.forward, JointFirm.Square(Vector3.up)) < 1e-5f);   // upright: square to forward

        Quaternion twist = Quaternion.AngleAxis(40f, Vector3.up);
        // Twist keeps only the part of a rotation about the given axis. 30 degrees about right,
        // applied after 40 about up, leaves the 40-degree twist, and a half turn about right has
        // no twist at all.
        Assert.True(Quaternion.Angle(twist, JointFirm.Twist(Quaternion.AngleAxis(30f, Vector3.right) * twist, Vector3.up)) < 0.01f);
        Assert.Equal(Quaternion.identity, JointFirm.Twist(Quaternion.AngleAxis(180f, Vector3.right), Vector3.up));
    }
}
