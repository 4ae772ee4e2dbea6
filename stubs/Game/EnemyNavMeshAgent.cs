// Stand-in for the game's EnemyNavMeshAgent: an enemy's navigation agent with its default speed and timed overrides.
using UnityEngine;
using UnityEngine.AI;

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed;
    public float DefaultAcceleration;

    public float OverrideTimer;
    public float StopTimer;
    public float DisableTimer;

    public void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
        if (Agent != null)
        {
            DefaultSpeed = Agent.speed;
            DefaultAcceleration = Agent.acceleration;
        }
    }

    // Counts the override, stop and disable times down; when an override ends the defaults return.
    public void Update()
    {
        if (Agent == null)
            return;
        if (OverrideTimer > 0f)
        {
            OverrideTimer -= Time.deltaTime;
            if (OverrideTimer <= 0f)
                UpdateAgent(DefaultSpeed, DefaultAcceleration);
        }
        if (StopTimer > 0f)
        {
            StopTimer -= Time.deltaTime;
            Agent.isStopped = StopTimer > 0f;
        }
        if (DisableTimer > 0f)
        {
            DisableTimer -= Time.deltaTime;
            Agent.enabled = DisableTimer <= 0f;
        }
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        OverrideTimer = time;
        UpdateAgent(speed, acceleration);
    }

    public void UpdateAgent(float speed, float acceleration)
    {
        if (Agent == null)
            return;
        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }

    public void SetDestination(Vector3 position)
    {
        if (Agent != null && Agent.enabled && StopTimer <= 0f)
            Agent.SetDestination(position);
    }

    public void ResetPath()
    {
        if (Agent != null)
            Agent.ResetPath();
    }

    public void Stop(float time)
    {
        StopTimer = Mathf.Max(StopTimer, time);
        if (Agent != null)
        {
            Agent.isStopped = true;
            Agent.ResetPath();
        }
    }

    public void Disable(float time)
    {
        DisableTimer = Mathf.Max(DisableTimer, time);
        if (Agent != null)
            Agent.enabled = false;
    }

    public void Warp(Vector3 position, bool resetPath = true)
    {
        if (Agent == null)
            return;
        Agent.Warp(position);
        if (resetPath)
            Agent.ResetPath();
    }

    public void AgentMove(Vector3 position)
    {
        if (Agent != null)
            Agent.nextPosition = position;
    }
}
